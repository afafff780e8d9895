/*
 * Asks whether to save, discard or cancel unsaved changes, showing the message given by the
 * caller. Each button stores its choice in Choice and sets DialogResult, which closes the dialog
 * when it was opened with ShowDialog.
 */
using System.Windows;

namespace IXRAREL.Board.Desktop;

public enum UnsavedChangesChoice
{
    Save,
    Discard,
    Cancel
}

public partial class UnsavedChangesDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so closing the dialog any way other than its buttons cancels.
    /// </summary>
    public UnsavedChangesChoice Choice { get; private set; } = UnsavedChangesChoice.Cancel;

    public UnsavedChangesDialog(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Finish(UnsavedChangesChoice.Save);

    private void Discard_Click(object sender, RoutedEventArgs e) => Finish(UnsavedChangesChoice.Discard);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Finish(UnsavedChangesChoice.Cancel);

    private void Finish(UnsavedChangesChoice choice)
    {
        Choice = choice;
        // Save and Discard give true and Cancel gives false, so callers checking only ShowDialog
        // can tell a decision from cancelling.
        DialogResult = choice != UnsavedChangesChoice.Cancel;
    }
}
