/*
 * Wraps one SignalR hub connection to the collaboration endpoint: hub messages are forwarded to
 * typed C# events, and connection changes become status text on StatusChanged. Join methods ask
 * the server to add this connection to a presence, workspace, project or task group and, once that
 * succeeds, record the id. After an automatic reconnect the recorded ids are replayed, since a new
 * connection starts outside every group. Typing calls are one-off invocations and are not
 * recorded.
 */
using Microsoft.AspNetCore.SignalR.Client;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop.Services;

public sealed class CollaborationRealtimeClient : IAsyncDisposable
{
    private readonly HubConnection _connection;
    /// <summary>
    /// Guards the four sets, which join calls write and a reconnect snapshots, possibly on
    /// different threads.
    /// </summary>
    private readonly object _subscriptionGate = new();
    private readonly HashSet<Guid> _joinedPresenceWorkspaces = new();
    private readonly HashSet<Guid> _joinedWorkspaces = new();
    private readonly HashSet<Guid> _joinedProjects = new();
    private readonly HashSet<Guid> _joinedTasks = new();

    public event Action<ChatMessageDto>? ChatMessageCreated;
    public event Action<TaskCommentDto>? TaskCommentCreated;
    public event Action<PresenceSnapshotDto>? PresenceChanged;
    public event Action<NotificationDto>? NotificationCreated;
    public event Action<ProjectLifecycleChangedDto>? ProjectLifecycleChanged;
    public event Action<ProfilePublicDto>? ProfileUpdated;
    public event Action<DirectMessageDto>? DirectMessageCreated;
    public event Action<DirectMessageReadDto>? DirectMessageRead;
    public event Action<TypingIndicatorDto>? TypingChanged;
    public event Action<string>? StatusChanged;

    public CollaborationRealtimeClient(string baseUrl, string authToken)
    {
        // The token is captured once, so every connect and reconnect sends the same value and a
        // changed token needs a new client. A trailing slash on baseUrl is trimmed so the hub path
        // joins cleanly.
        _connection = new HubConnectionBuilder()
            .WithUrl($"{baseUrl.TrimEnd('/')}/hubs/collaboration", options =>
            {
                options.AccessTokenProvider = () => Task.FromResult<string?>(authToken);
            })
            .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(20)])
            .Build();

        // Each hub method name is bound to the event of the same name; with no subscribers the
        // message is dropped.
        _connection.On<ChatMessageDto>("ChatMessageCreated", message => ChatMessageCreated?.Invoke(message));
        _connection.On<TaskCommentDto>("TaskCommentCreated", comment => TaskCommentCreated?.Invoke(comment));
        _connection.On<PresenceSnapshotDto>("PresenceChanged", snapshot => PresenceChanged?.Invoke(snapshot));
        _connection.On<NotificationDto>("NotificationCreated", notification => NotificationCreated?.Invoke(notification));
        _connection.On<ProjectLifecycleChangedDto>("ProjectLifecycleChanged", change => ProjectLifecycleChanged?.Invoke(change));
        _connection.On<ProfilePublicDto>("ProfileUpdated", profile => ProfileUpdated?.Invoke(profile));
        _connection.On<DirectMessageDto>("DirectMessageCreated", message => DirectMessageCreated?.Invoke(message));
        _connection.On<DirectMessageReadDto>("DirectMessageRead", receipt => DirectMessageRead?.Invoke(receipt));
        _connection.On<TypingIndicatorDto>("TypingChanged", typing => TypingChanged?.Invoke(typing));

        _connection.Reconnecting += _ =>
        {
            StatusChanged?.Invoke("Reconnecting...");
            return Task.CompletedTask;
        };
        // Rejoins before reporting "Connected", so listeners see that status only once group
        // membership is restored; a group that could not be rejoined is reported instead.
        _connection.Reconnected += async _ =>
        {
            var error = await RejoinSubscriptionsAsync();
            StatusChanged?.Invoke(error is null ? "Connected" : $"Connected without some live updates: {error.Message}");
        };
        _connection.Closed += _ =>
        {
            StatusChanged?.Invoke("Offline");
            return Task.CompletedTask;
        };
    }

    public HubConnectionState State => _connection.State;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Only a disconnected connection is started; in any other state the call returns at once.
        // If the start throws, the exception propagates and no Connected status follows.
        if (_connection.State is HubConnectionState.Disconnected)
        {
            StatusChanged?.Invoke("Connecting...");
            await _connection.StartAsync(cancellationToken);
            StatusChanged?.Invoke("Connected");
        }
    }

    public async Task JoinPresenceAsync(Guid workspaceId, CancellationToken cancellationToken = default)
    {
        await _connection.InvokeAsync("JoinPresence", workspaceId, cancellationToken);
        // The id is recorded only after the server accepts the join, so a failed join is not
        // replayed on reconnect; repeated joins keep one entry.
        lock (_subscriptionGate) _joinedPresenceWorkspaces.Add(workspaceId);
    }

    public async Task JoinWorkspaceAsync(Guid workspaceId, CancellationToken cancellationToken = default)
    {
        await _connection.InvokeAsync("JoinWorkspace", workspaceId, cancellationToken);
        lock (_subscriptionGate) _joinedWorkspaces.Add(workspaceId);
    }

    public async Task JoinProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        await _connection.InvokeAsync("JoinProject", projectId, cancellationToken);
        lock (_subscriptionGate) _joinedProjects.Add(projectId);
    }

    public async Task JoinTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        await _connection.InvokeAsync("JoinTask", taskId, cancellationToken);
        lock (_subscriptionGate) _joinedTasks.Add(taskId);
    }

    /// <summary>
    /// Typing state is sent per call and is not replayed after a reconnect.
    /// </summary>
    public Task SetWorkspaceTypingAsync(Guid workspaceId, bool isTyping, CancellationToken cancellationToken = default)
        => _connection.InvokeAsync("SetWorkspaceTyping", workspaceId, isTyping, cancellationToken);

    public Task SetProjectTypingAsync(Guid projectId, bool isTyping, CancellationToken cancellationToken = default)
        => _connection.InvokeAsync("SetProjectTyping", projectId, isTyping, cancellationToken);

    public Task SetDirectTypingAsync(Guid otherUserId, bool isTyping, CancellationToken cancellationToken = default)
        => _connection.InvokeAsync("SetDirectTyping", otherUserId, isTyping, cancellationToken);

    private async Task<Exception?> RejoinSubscriptionsAsync()
    {
        Guid[] workspaces;
        Guid[] projects;
        Guid[] tasks;
        Guid[] presence;
        // The sets are copied under the lock and awaited outside it, so joins made meanwhile
        // cannot change a collection being enumerated.
        lock (_subscriptionGate)
        {
            presence = _joinedPresenceWorkspaces.ToArray();
            workspaces = _joinedWorkspaces.ToArray();
            projects = _joinedProjects.ToArray();
            tasks = _joinedTasks.ToArray();
        }

        // Each join is tried on its own, so one refusal does not leave the rest unjoined; the last
        // error is returned for the status.
        Exception? error = null;
        async Task RejoinAsync(string method, Guid id)
        {
            try { await _connection.InvokeAsync(method, id); }
            catch (Exception ex) { error = ex; }
        }

        // Groups are rejoined in the order presence, workspace, project, task, one awaited call at
        // a time.
        foreach (var id in presence) await RejoinAsync("JoinPresence", id);
        foreach (var id in workspaces) await RejoinAsync("JoinWorkspace", id);
        foreach (var id in projects) await RejoinAsync("JoinProject", id);
        foreach (var id in tasks) await RejoinAsync("JoinTask", id);
        return error;
    }

    public async ValueTask DisposeAsync()
    {
        // Errors while disposing the connection are swallowed.
        try { await _connection.DisposeAsync(); } catch { }
    }
}
