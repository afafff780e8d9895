/*
 * Dialog for editing one project's notes. The text is loaded from ProjectLocalState when the
 * dialog is built, and is written back only by Save, which also ends the dialog with a true
 * result.
 */
using IXRAREL.Board.Desktop.Services;
using System.Windows;
using System;

namespace IXRAREL.Board.Desktop;

public partial class ProjectNotesWindow : Window
{
    private readonly Guid _projectId;
    private readonly ProjectLocalState _state;

    public ProjectNotesWindow(Guid projectId, string projectName, ProjectLocalState state)
    {
        InitializeComponent();
        _projectId = projectId;
        _state = state;
        TitleText.Text = projectName + " Notes";
        NotesBox.Text = _state.LoadNotes(projectId);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _state.SaveNotes(_projectId, NotesBox.Text);
        DialogResult = true;
    }

    /// <summary>
    /// Closing here leaves DialogResult unset, so the edits are discarded.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
