/*
 * Modal picker over a list of projects that preselects the first entry. Open passes the chosen
 * ProjectDto to the caller through SelectedProject and ends the dialog with a true result.
 */
using IXRAREL.Board.Shared.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IXRAREL.Board.Desktop;

public partial class ProjectPickerWindow : Window
{
    public ProjectDto? SelectedProject { get; private set; }

    public ProjectPickerWindow(IEnumerable<ProjectDto> projects)
    {
        InitializeComponent();
        ProjectList.ItemsSource = projects.ToList();
        // An empty list gets index -1, so Open then finds no selection.
        ProjectList.SelectedIndex = ProjectList.Items.Count > 0 ? 0 : -1;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        SelectedProject = ProjectList.SelectedItem as ProjectDto;
        // With nothing selected the dialog stays open and SelectedProject stays null.
        if (SelectedProject is not null)
        {
            DialogResult = true;
        }
    }
}
