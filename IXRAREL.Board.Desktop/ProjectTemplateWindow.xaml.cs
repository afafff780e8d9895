/*
 * Dialog that collects a new project's name and template. Create rejects a blank name, then maps
 * the template text to a description, accent colour and type. Callers read these from the
 * properties after a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IXRAREL.Board.Desktop;

public partial class ProjectTemplateWindow : Window
{
    /// <summary>
    /// The name is read from the text box each time and trimmed of surrounding whitespace.
    /// </summary>
    public string ProjectName => NameBox.Text.Trim();
    public string? ProjectDescription { get; private set; }
    public string AccentHex { get; private set; } = "#A735FF";
    public string ProjectType { get; private set; } = "General";

    public ProjectTemplateWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;

        if (string.IsNullOrWhiteSpace(ProjectName))
        {
            ValidationText.Text = "Project name is required.";
            return;
        }

        // The template is matched in lower case, so "FIVEM RESOURCE" still picks the FiveM row.
        // Any other text, including "Blank Project", gets a null description, #A735FF and General.
        var template = GetTemplateName();

        (ProjectDescription, AccentHex, ProjectType) = template.ToLowerInvariant() switch
        {
            "software / app" => ("Software product planning and delivery.", "#7A2CFF", "Software / App"),
            "fivem resource" => ("FiveM resource development and testing.", "#FF2ABF", "FiveM Resource"),
            "mlo / asset project" => ("Asset or MLO development, testing and polish.", "#A735FF", "MLO / Asset"),
            _ => (null, "#A735FF", "General")
        };

        DialogResult = true;
    }

    private string GetTemplateName()
    {
        // Typed combo text takes priority over the selected item. When the combo has neither, the
        // result is "Blank Project", which maps to the General defaults.
        if (!string.IsNullOrWhiteSpace(TemplateCombo.Text))
        {
            return TemplateCombo.Text.Trim();
        }

        if (TemplateCombo.SelectedItem is ComboBoxItem item)
        {
            return item.Content?.ToString() ?? "Blank Project";
        }

        return "Blank Project";
    }
}
