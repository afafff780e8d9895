// A stand-in for the Board server: a task's comments and readiness (assignees, labels, checklist,
// attachments), project files and notes.
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Stubs.BoardServer;

public sealed partial class BoardStore
{
    private NotificationDto ToDto(Notification n)
    {
        var actor = n.ActorUserId is { } id ? UserById(id) : null;
        return new(n.Id, n.Type, n.Title, n.Body, n.WorkspaceId, n.ProjectId, n.TaskId, n.IsRead, n.CreatedAtUtc, actor?.Id, actor?.DisplayName, actor?.AvatarData);
    }

    private void Notify(Guid recipient, Guid actor, TaskItem task, string type, string title, string body)
    {
        var notification = new Notification
        {
            UserId = recipient, Type = type, Title = title, Body = body, WorkspaceId = WorkspaceOf(task),
            ProjectId = task.ProjectId, TaskId = task.Id, CreatedAtUtc = Now, ActorUserId = actor
        };
        _notifications.Add(notification);
        Send(UserGroup(recipient), "NotificationCreated", ToDto(notification));
    }

    // ── Comments ──────────────────────────────────────────────────────────────

    private TaskCommentDto ToDto(Comment c)
    {
        var u = UserById(c.UserId);
        return new(c.Id, c.TaskId, u.Id, u.DisplayName, c.Body, c.CreatedAtUtc, u.AvatarData, u.StatusMessage);
    }

    /// <summary>The newest <paramref name="take"/> comments, oldest first.</summary>
    public List<TaskCommentDto> GetComments(Guid userId, Guid taskId, int take) => Locked(() =>
    {
        TaskFor(userId, taskId);
        return _comments.Where(c => c.TaskId == taskId).TakeLast(Math.Clamp(take, 1, 200)).Select(ToDto).ToList();
    });

    public TaskCommentDto AddComment(Guid userId, Guid taskId, CreateTaskCommentRequest request) => Locked(() =>
    {
        var task = TaskFor(userId, taskId, c => c.CanComment);
        var comment = new Comment(Guid.NewGuid(), taskId, userId, Required(request.Body, "A comment cannot be empty."), Now);
        _comments.Add(comment);
        var dto = ToDto(comment);
        Send(TaskGroup(taskId), "TaskCommentCreated", dto);
        Send(WorkspaceGroup(WorkspaceOf(task)), "TaskCommentCreated", dto);
        foreach (var assignee in task.Assignees.Where(id => id != userId))
            Notify(assignee, userId, task, "TaskComment", $"New comment on {task.Title}", $"{dto.DisplayName}: {dto.Body}");
        Record(userId, task, "CommentAdded", dto.Body);
        return dto;
    });

    // ── Readiness ─────────────────────────────────────────────────────────────

    private static TaskLabelDto ToDto(Label l) => new(l.Id, l.ProjectId, l.Name, l.AccentHex, l.SortOrder);

    private static TaskChecklistItemDto ToDto(ChecklistItem i) => new(i.Id, i.TaskId, i.Text, i.IsCompleted, i.SortOrder, i.CreatedAtUtc, i.UpdatedAtUtc);

    public TaskReadinessDto GetReadiness(Guid userId, Guid taskId) => Locked(() =>
    {
        var task = TaskFor(userId, taskId);
        var workspace = _workspaces.First(w => w.Id == WorkspaceOf(task));
        return new TaskReadinessDto(
            MemberDtos(workspace),
            task.Assignees.Select(UserById).Select(u => new TaskAssigneeDto(u.Id, u.DisplayName, u.AvatarData)).ToList(),
            _labels.Where(l => l.ProjectId == task.ProjectId).OrderBy(l => l.SortOrder).Select(ToDto).ToList(),
            task.LabelIds.ToList(),
            _checklist.Where(i => i.TaskId == taskId).OrderBy(i => i.SortOrder).Select(ToDto).ToList(),
            _attachments.Where(a => a.TaskId == taskId).Select(ToDto).ToList());
    });

    /// <summary>Only workspace members can be assigned; each newly assigned user is notified.</summary>
    public void SetAssignees(Guid userId, Guid taskId, UpdateTaskAssigneesRequest request) => Locked(() =>
    {
        var task = TaskFor(userId, taskId, CanEdit);
        var workspace = _workspaces.First(w => w.Id == WorkspaceOf(task));
        var ids = (request.UserIds ?? []).Distinct().ToList();
        if (ids.Any(id => !workspace.Members.ContainsKey(id))) throw Invalid("Only workspace members can be assigned.");
        var added = ids.Except(task.Assignees).ToList();
        task.Assignees = ids;
        var actor = UserById(userId).DisplayName;
        foreach (var id in added.Where(id => id != userId))
            Notify(id, userId, task, "TaskAssigned", $"Assigned: {task.Title}", $"{actor} assigned you to {task.Title}.");
    });

    public void SetTaskLabels(Guid userId, Guid taskId, UpdateTaskLabelsRequest request) => Locked(() =>
    {
        var task = TaskFor(userId, taskId, CanEdit);
        var ids = (request.LabelIds ?? []).Distinct().ToList();
        if (ids.Any(id => !_labels.Any(l => l.Id == id && l.ProjectId == task.ProjectId)))
            throw Invalid("Labels must belong to the task's project.");
        task.LabelIds = ids;
    });

    public TaskLabelDto CreateLabel(Guid userId, Guid projectId, CreateTaskLabelRequest request) => Locked(() =>
    {
        ProjectFor(userId, projectId, CanEdit);
        var label = new Label
        {
            ProjectId = projectId,
            Name = Required(request.Name, "Label name is required."),
            AccentHex = Accent(request.AccentHex),
            SortOrder = _labels.Count(l => l.ProjectId == projectId)
        };
        _labels.Add(label);
        return ToDto(label);
    });

    public void DeleteLabel(Guid userId, Guid projectId, Guid labelId) => Locked(() =>
    {
        ProjectFor(userId, projectId, CanEdit);
        var label = _labels.FirstOrDefault(l => l.Id == labelId && l.ProjectId == projectId) ?? throw NotFound("Label");
        _labels.Remove(label);
        foreach (var task in _tasks.Where(t => t.LabelIds.Contains(labelId))) task.LabelIds.Remove(labelId);
    });

    public TaskChecklistItemDto AddChecklistItem(Guid userId, Guid taskId, CreateChecklistItemRequest request) => Locked(() =>
    {
        TaskFor(userId, taskId, CanEdit);
        var item = new ChecklistItem
        {
            TaskId = taskId,
            Text = Required(request.Text, "Checklist text is required."),
            SortOrder = _checklist.Where(i => i.TaskId == taskId).Select(i => i.SortOrder + 1).DefaultIfEmpty(0).Max(),
            CreatedAtUtc = Now,
            UpdatedAtUtc = Now
        };
        _checklist.Add(item);
        return ToDto(item);
    });

    private ChecklistItem ChecklistFor(Guid userId, Guid itemId)
    {
        var item = _checklist.FirstOrDefault(i => i.Id == itemId) ?? throw NotFound("Checklist item");
        TaskFor(userId, item.TaskId, CanEdit);
        return item;
    }

    public TaskChecklistItemDto UpdateChecklistItem(Guid userId, Guid itemId, UpdateChecklistItemRequest request) => Locked(() =>
    {
        var item = ChecklistFor(userId, itemId);
        item.Text = Required(request.Text, "Checklist text is required.");
        item.IsCompleted = request.IsCompleted;
        item.SortOrder = request.SortOrder;
        item.UpdatedAtUtc = Now;
        return ToDto(item);
    });

    public void DeleteChecklistItem(Guid userId, Guid itemId) => Locked(() => { _checklist.Remove(ChecklistFor(userId, itemId)); });

    // ── Attachments and project files ─────────────────────────────────────────

    /// <summary>A null task id stores a file of the project itself.</summary>
    public BoardAttachmentDto Upload(Guid userId, Guid projectId, Guid? taskId, string fileName, string contentType, byte[] bytes) => Locked(() =>
    {
        ProjectFor(userId, projectId, CanEdit);
        var attachment = new Attachment(Guid.NewGuid(), projectId, taskId, Required(Path.GetFileName(fileName), "The file needs a name."),
            OrDefault(contentType, "application/octet-stream"), bytes, userId, Now);
        _attachments.Add(attachment);
        _activity.Add(new Activity(Guid.NewGuid(), projectId, taskId, "FileUploaded", attachment.FileName, $"{bytes.Length} bytes", userId, Now));
        return ToDto(attachment);
    });

    public BoardAttachmentDto UploadTaskAttachment(Guid userId, Guid taskId, string fileName, string contentType, byte[] bytes)
        => Upload(userId, Locked(() => TaskFor(userId, taskId).ProjectId), taskId, fileName, contentType, bytes);

    public List<BoardAttachmentDto> GetProjectFiles(Guid userId, Guid projectId) => Locked(() =>
    {
        ProjectFor(userId, projectId);
        return _attachments.Where(a => a.ProjectId == projectId && a.TaskId is null).Select(ToDto).ToList();
    });

    public Attachment GetAttachment(Guid userId, Guid attachmentId) => Locked(() =>
    {
        var attachment = _attachments.FirstOrDefault(a => a.Id == attachmentId) ?? throw NotFound("Attachment");
        ProjectFor(userId, attachment.ProjectId);
        return attachment;
    });

    public void DeleteAttachment(Guid userId, Guid attachmentId) => Locked(() =>
    {
        var attachment = GetAttachment(userId, attachmentId);
        ProjectFor(userId, attachment.ProjectId, CanEdit);
        _attachments.Remove(attachment);
    });

    /// <summary>
    /// The stand-in's GIF provider: stored files named *.gif in the caller's workspaces, newest first.
    /// </summary>
    public GifSearchResponseDto FindGifs(Guid userId, string baseUrl, string? query) => Locked(() =>
    {
        var gifs = from a in _attachments
                   where a.FileName.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)
                         && (string.IsNullOrWhiteSpace(query) || a.FileName.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
                   let p = _projects.First(p => p.Id == a.ProjectId)
                   where _workspaces.First(w => w.Id == p.WorkspaceId).Members.ContainsKey(userId)
                   orderby a.CreatedAtUtc descending
                   let url = $"{baseUrl}/api/attachments/{a.Id}/download"
                   select new GifSearchResultDto(a.Id.ToString(), Path.GetFileNameWithoutExtension(a.FileName), url, url);
        return new GifSearchResponseDto(gifs.Take(50).ToList(), true);
    });

    // ── Notes ─────────────────────────────────────────────────────────────────

    private ProjectNoteDto ToDto(Note n)
        => new(n.Id, n.ProjectId, n.Title, n.Content, UserById(n.CreatedBy).DisplayName, UserById(n.UpdatedBy).DisplayName, n.CreatedAtUtc, n.UpdatedAtUtc);

    public List<ProjectNoteDto> GetNotes(Guid userId, Guid projectId) => Locked(() =>
    {
        ProjectFor(userId, projectId);
        return _notes.Where(n => n.ProjectId == projectId).OrderByDescending(n => n.UpdatedAtUtc).Select(ToDto).ToList();
    });

    public ProjectNoteDto CreateNote(Guid userId, Guid projectId, CreateProjectNoteRequest request) => Locked(() =>
    {
        ProjectFor(userId, projectId, CanEdit);
        var note = new Note
        {
            ProjectId = projectId,
            Title = OrDefault(request.Title, "Untitled note"),
            Content = request.Content ?? "",
            CreatedBy = userId,
            UpdatedBy = userId,
            CreatedAtUtc = Now,
            UpdatedAtUtc = Now
        };
        _notes.Add(note);
        return ToDto(note);
    });

    private Note NoteFor(Guid userId, Guid noteId)
    {
        var note = _notes.FirstOrDefault(n => n.Id == noteId) ?? throw NotFound("Note");
        ProjectFor(userId, note.ProjectId, CanEdit);
        return note;
    }

    public ProjectNoteDto UpdateNote(Guid userId, Guid noteId, UpdateProjectNoteRequest request) => Locked(() =>
    {
        var note = NoteFor(userId, noteId);
        note.Title = OrDefault(request.Title, "Untitled note");
        note.Content = request.Content ?? "";
        note.UpdatedBy = userId;
        note.UpdatedAtUtc = Now;
        return ToDto(note);
    });

    public void DeleteNote(Guid userId, Guid noteId) => Locked(() => { _notes.Remove(NoteFor(userId, noteId)); });
}
