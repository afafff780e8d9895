/*
 * Loads the signed-in user's workspaces, and each workspace choice is saved as the last one,
 * clears the board, reopens the last project if it still belongs to that workspace and reconnects
 * realtime sounds for it. The open project lives in _board as a whole snapshot, which every task
 * action checks first; after a change the snapshot is fetched again through OpenProjectAsync
 * rather than patched. The last workspace and project go to ClientSettings, which is read from
 * disk before each write. API failures are shown in StatusText instead of being thrown, and
 * closing disposes the API client and the realtime connection.
 */
using System.Windows;
using System.Windows.Controls;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop;

/// <summary>
/// The signed-in shell: picks a workspace and project, lists the project's tasks and opens the
/// other windows for them.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ClientSettings _settings;
    private readonly BoardApiClient _api;
    /// <summary>
    /// Shared with the notes window and the folder action, so both see the same per-project local
    /// data.
    /// </summary>
    private readonly ProjectLocalState _localState = new();
    private CollaborationRealtimeClient? _realtime;
    /// <summary>
    /// Null while no project is open; the task, notes and folder actions refuse to run until it is
    /// set.
    /// </summary>
    private BoardSnapshotDto? _board;

    /// <summary>
    /// Set by Sign out, so the app shows the sign-in window again instead of quitting.
    /// </summary>
    public bool SignedOut { get; private set; }

    public MainWindow(ClientSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _api = new BoardApiClient(settings.ApiBaseUrl, settings.AuthToken);
        UserText.Text = settings.DisplayName ?? settings.UserEmail;
        // Only the workspace is chosen here; setting the selection raises
        // WorkspaceCombo_SelectionChanged, which does the project and realtime work.
        Loaded += async (_, _) => await LoadWorkspacesAsync(settings.LastWorkspaceId);
        Closed += async (_, _) =>
        {
            _api.Dispose();
            if (_realtime is not null) await _realtime.DisposeAsync();
        };
    }

    private WorkspaceDto? SelectedWorkspace => WorkspaceCombo.SelectedItem as WorkspaceDto;

    private async Task LoadWorkspacesAsync(Guid? selectId)
    {
        try
        {
            var workspaces = await _api.GetWorkspacesAsync();
            WorkspaceCombo.ItemsSource = workspaces;
            // Falls back to the first workspace when selectId is null or no longer listed; with no
            // workspaces the selection is null and the change handler returns early.
            WorkspaceCombo.SelectedItem = workspaces.FirstOrDefault(w => w.Id == selectId) ?? workspaces.FirstOrDefault();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void WorkspaceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedWorkspace is not { } workspace) return;
        StatusText.Text = string.Empty;
        // client.json is read afresh, as the profile window saves it while this window is open.
        var settings = ClientSettings.Load();
        settings.LastWorkspaceId = workspace.Id;
        settings.Save();
        // Clears the previous workspace's board before loading, so it never stays on screen if no
        // project is reopened or the load fails.
        ShowBoard(null);

        try
        {
            // The last project is reopened only while it still belongs to this workspace.
            var projects = await _api.GetProjectsAsync(workspace.Id);
            // If LastProjectId is null, comparing it with a Guid is false, so Any is false and the
            // ! on the next call is never reached.
            if (projects.Any(p => p.Id == settings.LastProjectId)) await OpenProjectAsync(settings.LastProjectId!.Value);
            await ConnectRealtimeAsync(workspace.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async Task ConnectRealtimeAsync(Guid workspaceId)
    {
        // One connection per selected workspace, so sounds come only from the workspace on screen.
        if (_realtime is not null) await _realtime.DisposeAsync();
        // Cleared before the token check, so a missing token leaves no disposed connection in the
        // field.
        _realtime = null;
        if (string.IsNullOrWhiteSpace(_settings.AuthToken)) return;

        var realtime = new CollaborationRealtimeClient(_settings.ApiBaseUrl, _settings.AuthToken);
        // Hub events arrive off the UI thread, and MediaPlayer belongs to it.
        realtime.ChatMessageCreated += message =>
        {
            // The user's own chat messages play no sound.
            if (message.UserId != _settings.CurrentUserId) Dispatcher.InvokeAsync(() => SoundService.PlayChat());
        };
        realtime.NotificationCreated += _ => Dispatcher.InvokeAsync(() => SoundService.PlayNotification());
        // Stored before StartAsync, so even if starting fails, the next workspace change still
        // disposes this connection.
        _realtime = realtime;
        await realtime.StartAsync();
        await realtime.JoinWorkspaceAsync(workspaceId);
    }

    private async Task OpenProjectAsync(Guid projectId)
    {
        var board = await _api.GetBoardAsync(projectId);
        // A null board leaves both the current display and the saved last project unchanged.
        if (board is null) return;
        ShowBoard(board);
        var settings = ClientSettings.Load();
        settings.LastProjectId = projectId;
        settings.Save();
    }

    private void ShowBoard(BoardSnapshotDto? board)
    {
        _board = board;
        // A null board shows the placeholder title and sets ItemsSource to null, which empties the
        // list.
        ProjectTitleText.Text = board?.Project.Name ?? "No project open";
        // Flattens by column order, then task order: columns To do (0) with A (1) and B (0), and
        // Done (1) with C, give B, A, C.
        TaskList.ItemsSource = board?.Columns
            .OrderBy(c => c.SortOrder)
            .SelectMany(c => c.Tasks.OrderBy(t => t.SortOrder).Select(t => new TaskRow(c, t)))
            .ToList();
    }

    private async void JoinWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var window = new JoinWorkspaceWindow(_api) { Owner = this };
        // Reloads the list with the joined workspace preselected, which then switches to it
        // through the selection handler.
        if (window.ShowDialog() == true && window.JoinedWorkspace is not null)
            await LoadWorkspacesAsync(window.JoinedWorkspace.Id);
    }

    private async void NewProject_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedWorkspace is not { } workspace)
        {
            StatusText.Text = "Choose a workspace first.";
            return;
        }

        var window = new ProjectTemplateWindow { Owner = this };
        if (window.ShowDialog() != true) return;
        try
        {
            var project = await _api.CreateProjectAsync(workspace.Id, new CreateProjectRequest(
                window.ProjectName, window.ProjectDescription ?? string.Empty, window.AccentHex, window.ProjectType));
            await OpenProjectAsync(project.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedWorkspace is not { } workspace)
        {
            StatusText.Text = "Choose a workspace first.";
            return;
        }

        try
        {
            var picker = new ProjectPickerWindow(await _api.GetProjectsAsync(workspace.Id)) { Owner = this };
            if (picker.ShowDialog() == true && picker.SelectedProject is not null)
                await OpenProjectAsync(picker.SelectedProject.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void AddTask_Click(object sender, RoutedEventArgs e)
    {
        if (_board is null)
        {
            StatusText.Text = "Open a project first.";
            return;
        }

        var title = NewTaskBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            StatusText.Text = "Enter a task title.";
            return;
        }

        try
        {
            // New tasks always go into the column with the lowest SortOrder.
            var column = _board.Columns.OrderBy(c => c.SortOrder).FirstOrDefault();
            if (column is null)
            {
                StatusText.Text = "This project has no columns.";
                return;
            }

            await _api.CreateTaskAsync(column.Id, new CreateTaskRequest(title, string.Empty, "Normal", null));
            NewTaskBox.Clear();
            StatusText.Text = string.Empty;
            // The whole board is fetched again so the new task appears in the server's order.
            await OpenProjectAsync(_board.Project.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void TaskList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replacing the content unloads the previous panel, which ends its realtime connection.
        if (TaskList.SelectedItem is not TaskRow row || _board is null)
        {
            CommentsHost.Content = null;
            return;
        }

        // A new panel is made for each selection and placed in the host before Initialize gets the
        // task and workspace.
        var panel = new TaskCommentsPanel();
        CommentsHost.Content = panel;
        panel.Initialize(_api, row.Task.Id, _board.Project.WorkspaceId);
    }

    private async void Readiness_Click(object sender, RoutedEventArgs e)
    {
        if (TaskList.SelectedItem is not TaskRow row || _board is null)
        {
            StatusText.Text = "Select a task first.";
            return;
        }

        var window = new TaskReadinessWindow(_api, row.Task, _board.Project) { Owner = this };
        // The dialog result is ignored; only Changed decides whether the board is refreshed.
        window.ShowDialog();
        try
        {
            if (window.Changed) await OpenProjectAsync(_board.Project.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Notes_Click(object sender, RoutedEventArgs e)
    {
        if (_board is null)
        {
            StatusText.Text = "Open a project first.";
            return;
        }

        new ProjectNotesWindow(_board.Project.Id, _board.Project.Name, _localState) { Owner = this }.ShowDialog();
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (_board is null)
        {
            StatusText.Text = "Open a project first.";
            return;
        }

        try
        {
            _localState.OpenOrChooseFolder(_board.Project.Id, this);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private async void MyTasks_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var tasks = await _api.GetMyTasksAsync();
            // Each line reads workspace / project · column · title, under a header with the task
            // count.
            new SimpleListWindow("My tasks", $"{tasks.Count} task(s) assigned to you",
                tasks.Select(t => $"{t.WorkspaceName} / {t.ProjectName} · {t.ColumnName} · {t.Title}")) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Profile_Click(object sender, RoutedEventArgs e)
    {
        var window = new ProfileSettingsWindow(_api) { Owner = this };
        window.ShowDialog();
        // Only the shown name is updated from the profile window.
        if (window.Changed && window.UpdatedProfile is not null) UserText.Text = window.UpdatedProfile.DisplayName;
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _api.LogoutAsync();
        }
        catch
        {
            // The session is forgotten here even when the server cannot be reached.
        }

        // Clears the auth stored on disk, not the in-memory _settings this window was built with.
        ClientSettings.Load().ClearAuth();
        // Set before Close so the code that handles the closed window can tell sign-out from
        // quitting.
        SignedOut = true;
        Close();
    }

    /// <summary>
    /// One list entry per task, keeping its column; ToString supplies the text the list shows.
    /// </summary>
    private sealed record TaskRow(BoardColumnDto Column, TaskCardDto Task)
    {
        public override string ToString() => $"{Column.Name} · {Task.Title}";
    }
}
