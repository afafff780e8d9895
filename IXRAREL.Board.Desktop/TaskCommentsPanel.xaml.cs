/*
 * Shows and posts the comments of one task inside a WPF user control. Initialize stores the API
 * client and ids, reads the caller's collaboration capabilities to enable or disable the input
 * controls, loads up to 100 comments and then joins the workspace and task on a realtime client.
 * Comments from the load, from the user's own posts and from realtime pushes all pass through
 * AddIfMissing, which keys on comment id. As a result, a comment that arrives by two paths appears
 * once. Realtime callbacks are moved onto the UI thread through the Dispatcher before they touch
 * the collection, and the realtime client is disposed on unload.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop;

public partial class TaskCommentsPanel : UserControl
{
    /// <summary>
    /// Bound as the list's ItemsSource in the constructor, so every change must happen on the UI
    /// thread.
    /// </summary>
    private readonly ObservableCollection<CommentRow> _comments = [];
    private BoardApiClient? _api;
    private CollaborationRealtimeClient? _realtime;
    private Guid _taskId;
    private Guid _workspaceId;
    private bool _canComment;

    public TaskCommentsPanel()
    {
        InitializeComponent();
        CommentsList.ItemsSource = _comments;
        Unloaded += TaskCommentsPanel_Unloaded;
    }

    /// <summary>
    /// Until this runs, _api is null and LoadAsync and SendAsync return at once. Errors from the
    /// capability call, the load or the realtime connection all end in the catch below.
    /// </summary>
    public async void Initialize(BoardApiClient api, Guid taskId, Guid workspaceId)
    {
        _api = api;
        _taskId = taskId;
        _workspaceId = workspaceId;

        try
        {
            var capabilities = await api.GetCollaborationCapabilitiesAsync(workspaceId);
            _canComment = capabilities.CanComment;
            CommentBox.IsEnabled = _canComment;
            EmojiButton.IsEnabled = _canComment;
            SendButton.IsEnabled = _canComment;
            StatusText.Text = _canComment ? "Live task discussion" : $"{capabilities.Role} · read only";
            await LoadAsync();
            await ConnectRealtimeAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Comments unavailable";
            ErrorText.Text = ex.Message;
        }
    }

    private async Task LoadAsync()
    {
        if (_api is null) return;
        var comments = await _api.GetTaskCommentsAsync(_taskId, 100);
        // A reload replaces the whole list rather than merging into it.
        _comments.Clear();
        foreach (var comment in comments) AddIfMissing(comment);
        RefreshState();
        ScrollToEnd();
    }

    private async Task ConnectRealtimeAsync()
    {
        var settings = ClientSettings.Load();
        // Without a token, no realtime client is made and the list changes only through loads and
        // the user's own posts.
        if (string.IsNullOrWhiteSpace(settings.AuthToken)) return;

        _realtime = new CollaborationRealtimeClient(settings.ApiBaseUrl, settings.AuthToken);
        _realtime.TaskCommentCreated += Realtime_TaskCommentCreated;
        _realtime.ProfileUpdated += Realtime_ProfileUpdated;
        _realtime.StatusChanged += status => Dispatcher.InvokeAsync(() =>
        {
            // In read-only mode the role text stays. Otherwise, any status other than "Connected"
            // is shown as it comes.
            if (_canComment) StatusText.Text = status == "Connected" ? "Live task discussion" : status;
        });
        await _realtime.StartAsync();
        await _realtime.JoinWorkspaceAsync(_workspaceId);
        await _realtime.JoinTaskAsync(_taskId);
    }

    private void Realtime_TaskCommentCreated(TaskCommentDto comment)
    {
        // The workspace group can deliver comments for other tasks, so only this task's comments
        // are kept.
        if (comment.TaskId != _taskId) return;
        _ = Dispatcher.InvokeAsync(() =>
        {
            AddIfMissing(comment);
            RefreshState();
            ScrollToEnd();
        });
    }

    private void Realtime_ProfileUpdated(ProfilePublicDto profile)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            // CommentRow copies name, status and avatar when it is built, so a full reload is the
            // way rows pick up a changed profile.
            if (_comments.Any(x => x.UserId == profile.UserId)) await LoadAsync();
        });
    }

    private async void CommentProfile_Click(object sender, RoutedEventArgs e)
    {
        // The profile button's Tag carries the commenter's user id.
        if (_api is null || sender is not Button { Tag: Guid userId }) return;
        try
        {
            var card = await _api.GetPublicProfileAsync(userId);
            new ProfileCardWindow(card) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        await SendAsync();
    }

    private async Task SendAsync()
    {
        // Send stays disabled while a comment is posted, so Enter then does not post it twice.
        if (!_canComment || _api is null || !SendButton.IsEnabled) return;
        var text = CommentBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(text)) return;

        SendButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try
        {
            var comment = await _api.AddTaskCommentAsync(_taskId, text);
            // AddIfMissing is used because the realtime push for this same comment may already
            // have added it.
            AddIfMissing(comment);
            CommentBox.Clear();
            RefreshState();
            ScrollToEnd();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            // Sending is re-enabled according to the capability rather than simply set to true.
            SendButton.IsEnabled = _canComment;
            CommentBox.Focus();
        }
    }

    private async void CommentBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only Shift+Enter falls through to insert a line break. Enter alone, or with Ctrl or Alt,
        // sends.
        if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Shift)
        {
            e.Handled = true;
            await SendAsync();
        }
    }

    private void EmojiButton_Click(object sender, RoutedEventArgs e)
    {
        EmojiPopup.IsOpen = !EmojiPopup.IsOpen;
    }

    private void Emoji_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string emoji }) return;
        var offset = CommentBox.CaretIndex;
        // For example, with the text "hi" and the caret at 2, the emoji is appended and the caret
        // moves to 2 plus the emoji's length.
        CommentBox.Text = CommentBox.Text.Insert(offset, emoji);
        CommentBox.CaretIndex = offset + emoji.Length;
        CommentBox.Focus();
        EmojiPopup.IsOpen = false;
        EmojiRecentStore.Add(emoji);
    }

    private void AddIfMissing(TaskCommentDto comment)
    {
        if (_comments.Any(x => x.Id == comment.Id)) return;
        _comments.Add(new CommentRow(comment));
    }

    private void RefreshState()
    {
        CountText.Text = _comments.Count.ToString();
        EmptyText.Visibility = _comments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ScrollToEnd()
    {
        // [^1] is the last row, so the newest comment added is scrolled into view.
        if (_comments.Count > 0) CommentsList.ScrollIntoView(_comments[^1]);
    }

    private async void TaskCommentsPanel_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_realtime is not null) await _realtime.DisposeAsync();
    }

    public sealed class CommentRow
    {
        public Guid Id { get; }
        public Guid UserId { get; }
        public string DisplayName { get; }
        public string Initial { get; }
        public string StatusMessage { get; }
        public ImageSource? AvatarSource { get; }
        public string Body { get; }
        public string TimeText { get; }

        public CommentRow(TaskCommentDto comment)
        {
            Id = comment.Id;
            UserId = comment.UserId;
            DisplayName = comment.DisplayName;
            // For example, "  ana" trims to "ana" and gives "A", while an empty or blank name
            // gives "U".
            Initial = string.IsNullOrWhiteSpace(comment.DisplayName) ? "U" : comment.DisplayName.Trim()[..1].ToUpperInvariant();
            StatusMessage = comment.StatusMessage ?? string.Empty;
            AvatarSource = AvatarImageService.FromDataUri(comment.AvatarData);
            Body = comment.Body;
            // Converts the UTC timestamp to local time, then formats it as a two-digit day,
            // abbreviated month and 24-hour time.
            TimeText = comment.CreatedAtUtc.ToLocalTime().ToString("dd MMM · HH:mm");
        }
    }
}
