/*
 * Shows a dialog that takes a workspace invite code and asks the API client to join with it. On
 * success it stores the returned workspace and closes with a true dialog result. On failure it
 * shows the exception message, unlocks the inputs and selects the code so the user can retype it.
 */
using System.Windows;
using System.Windows.Controls;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop;

public partial class JoinWorkspaceWindow : Window
{
    private readonly BoardApiClient _api;

    /// <summary>
    /// Null until a join succeeds, so callers should read it only after the dialog returns true.
    /// </summary>
    public WorkspaceDto? JoinedWorkspace { get; private set; }

    public JoinWorkspaceWindow(BoardApiClient api)
    {
        InitializeComponent();
        _api = api;
        Loaded += (_, _) =>
        {
            CodeBox.Focus();
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void Join_Click(object sender, RoutedEventArgs e)
    {
        ValidationText.Text = string.Empty;
        var code = CodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ValidationText.Text = "Enter a workspace invite code.";
            return;
        }

        try
        {
            // Both inputs stay disabled while the request runs, so repeated clicks can't start
            // parallel joins. Only the catch re-enables them, because success closes the window.
            JoinButton.IsEnabled = false;
            CodeBox.IsEnabled = false;
            JoinedWorkspace = await _api.JoinWorkspaceByCodeAsync(code);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ValidationText.Text = ex.Message;
            JoinButton.IsEnabled = true;
            CodeBox.IsEnabled = true;
            CodeBox.Focus();
            CodeBox.SelectAll();
        }
    }
}
