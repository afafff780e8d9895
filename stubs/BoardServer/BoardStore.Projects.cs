// A stand-in for the Board server: projects, their columns and tasks, the archive and favourites.
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Stubs.BoardServer;

public sealed partial class BoardStore
{
    public List<ProjectDto> GetProjects(Guid userId, Guid workspaceId) => Locked(() =>
    {
        Member(userId, workspaceId);
        return _projects.Where(p => p.WorkspaceId == workspaceId && p.ArchivedAtUtc is null).OrderBy(p => p.SortOrder).Select(ToDto).ToList();
    });

    /// <summary>A new project starts with To Do, In Progress and Done, Done counting as complete.</summary>
    public ProjectDto CreateProject(Guid userId, Guid workspaceId, CreateProjectRequest request) => Locked(() =>
    {
        Member(userId, workspaceId, CanEdit);
        var project = new Project
        {
            WorkspaceId = workspaceId,
            Name = Required(request.Name, "Project name is required."),
            Description = request.Description?.Trim() ?? "",
            AccentHex = Accent(request.AccentHex),
            ProjectType = OrDefault(request.ProjectType, "General"),
            SortOrder = _projects.Count(p => p.WorkspaceId == workspaceId)
        };
        _projects.Add(project);
        string[] names = ["To Do", "In Progress", "Done"];
        for (var i = 0; i < names.Length; i++)
            _columns.Add(new Column { ProjectId = project.Id, Name = names[i], SortOrder = i, IsCompletionColumn = i == 2, AccentHex = project.AccentHex });
        return ToDto(project);
    });

    public ProjectDto UpdateProject(Guid userId, Guid projectId, UpdateProjectRequest request) => Locked(() =>
    {
        var project = ProjectFor(userId, projectId, CanEdit);
        project.Name = Required(request.Name, "Project name is required.");
        project.Description = request.Description?.Trim() ?? "";
        project.AccentHex = Accent(request.AccentHex);
        project.ProjectType = OrDefault(request.ProjectType, "General");
        return ToDto(project);
    });

    /// <summary>Null image data removes the image.</summary>
    public ProjectDto SetProjectImage(Guid userId, Guid projectId, string? imageData) => Locked(() =>
    {
        var project = ProjectFor(userId, projectId, CanEdit);
        project.ImageData = imageData;
        return ToDto(project);
    });

    public BoardSnapshotDto GetBoard(Guid userId, Guid projectId) => Locked(() =>
    {
        var project = ProjectFor(userId, projectId);
        return new BoardSnapshotDto(ToDto(project), _columns.Where(c => c.ProjectId == projectId).OrderBy(c => c.SortOrder).Select(ToDto).ToList());
    });

    private ProjectLifecycleChangedDto Lifecycle(Project project, Guid source, Guid? destination, string change)
    {
        var result = new ProjectLifecycleChangedDto(project.Id, source, destination, project.Name, change);
        Send(WorkspaceGroup(source), "ProjectLifecycleChanged", result);
        if (destination is { } other && other != source) Send(WorkspaceGroup(other), "ProjectLifecycleChanged", result);
        return result;
    }

    public ProjectLifecycleChangedDto MoveProject(Guid userId, Guid projectId, MoveProjectRequest request) => Locked(() =>
    {
        var project = ProjectFor(userId, projectId, CanEdit);
        var source = project.WorkspaceId;
        if (request.DestinationWorkspaceId == source) throw Invalid("The project is already in that workspace.");
        Member(userId, request.DestinationWorkspaceId, CanEdit);
        project.WorkspaceId = request.DestinationWorkspaceId;
        project.SortOrder = _projects.Count(p => p.WorkspaceId == project.WorkspaceId);
        foreach (var message in _chat.Where(m => m.ProjectId == projectId).ToList())
            _chat[_chat.IndexOf(message)] = message with { WorkspaceId = project.WorkspaceId };
        return Lifecycle(project, source, project.WorkspaceId, "Moved");
    });

    public ProjectLifecycleChangedDto ArchiveProject(Guid userId, Guid projectId, bool archive) => Locked(() =>
    {
        var project = ProjectFor(userId, projectId, CanEdit);
        if ((project.ArchivedAtUtc is not null) == archive) throw Invalid(archive ? "The project is already archived." : "The project is not archived.");
        project.ArchivedAtUtc = archive ? Now : null;
        return Lifecycle(project, project.WorkspaceId, null, archive ? "Archived" : "Restored");
    });

    public ProjectLifecycleChangedDto DeleteProject(Guid userId, Guid projectId) => Locked(() =>
    {
        var project = ProjectFor(userId, projectId, CanEdit);
        var taskIds = _tasks.Where(t => t.ProjectId == projectId).Select(t => t.Id).ToHashSet();
        _projects.Remove(project);
        _columns.RemoveAll(c => c.ProjectId == projectId);
        _tasks.RemoveAll(t => t.ProjectId == projectId);
        _labels.RemoveAll(l => l.ProjectId == projectId);
        _checklist.RemoveAll(c => taskIds.Contains(c.TaskId));
        _comments.RemoveAll(c => taskIds.Contains(c.TaskId));
        _attachments.RemoveAll(a => a.ProjectId == projectId);
        _notes.RemoveAll(n => n.ProjectId == projectId);
        _chat.RemoveAll(m => m.ProjectId == projectId);
        _activity.RemoveAll(a => a.ProjectId == projectId);
        _favorites.RemoveAll(f => f.ProjectId == projectId);
        return Lifecycle(project, project.WorkspaceId, null, "Deleted");
    });

    // ── Columns ───────────────────────────────────────────────────────────────

    private Column ColumnFor(Guid userId, Guid columnId)
    {
        var column = _columns.FirstOrDefault(c => c.Id == columnId) ?? throw NotFound("Column");
        ProjectFor(userId, column.ProjectId, CanEdit);
        return column;
    }

    public BoardColumnDto CreateColumn(Guid userId, Guid projectId, CreateBoardColumnRequest request) => Locked(() =>
    {
        ProjectFor(userId, projectId, CanEdit);
        var column = new Column
        {
            ProjectId = projectId,
            Name = Required(request.Name, "Column name is required."),
            AccentHex = Accent(request.AccentHex),
            IsCompletionColumn = request.IsCompletionColumn,
            SortOrder = _columns.Where(c => c.ProjectId == projectId).Select(c => c.SortOrder + 1).DefaultIfEmpty(0).Max()
        };
        _columns.Add(column);
        return ToDto(column);
    });

    public BoardColumnDto UpdateColumn(Guid userId, Guid columnId, UpdateBoardColumnRequest request) => Locked(() =>
    {
        var column = ColumnFor(userId, columnId);
        column.Name = Required(request.Name, "Column name is required.");
        column.AccentHex = Accent(request.AccentHex);
        column.IsCompletionColumn = request.IsCompletionColumn;
        column.SortOrder = request.SortOrder;
        return ToDto(column);
    });

    public void DeleteColumn(Guid userId, Guid columnId) => Locked(() =>
    {
        var column = ColumnFor(userId, columnId);
        // Archived tasks count too: they would be left without a column.
        if (_tasks.Any(t => t.ColumnId == columnId)) throw new BoardException(409, "Move or delete this column's tasks before deleting it.");
        _columns.Remove(column);
    });

    // ── Tasks ─────────────────────────────────────────────────────────────────

    private void Record(Guid userId, TaskItem task, string type, string detail)
        => _activity.Add(new Activity(Guid.NewGuid(), task.ProjectId, task.Id, type, task.Title, detail, userId, Now));

    private int NextTaskOrder(Guid columnId) => _tasks.Where(t => t.ColumnId == columnId).Select(t => t.SortOrder + 1).DefaultIfEmpty(0).Max();

    public TaskCardDto CreateTask(Guid userId, Guid columnId, CreateTaskRequest request) => Locked(() =>
    {
        var column = ColumnFor(userId, columnId);
        var task = new TaskItem
        {
            ProjectId = column.ProjectId,
            ColumnId = columnId,
            Title = Required(request.Title, "Task title is required."),
            Description = request.Description,
            Priority = OrDefault(request.Priority, "Normal"),
            DueAtUtc = request.DueAtUtc,
            SortOrder = NextTaskOrder(columnId)
        };
        _tasks.Add(task);
        Record(userId, task, "TaskCreated", $"Created in {column.Name}");
        return ToDto(task);
    });

    /// <summary>A task may move to another column of its own project, going to that column's end.</summary>
    public TaskCardDto UpdateTask(Guid userId, Guid taskId, UpdateTaskRequest request) => Locked(() =>
    {
        var task = TaskFor(userId, taskId, CanEdit);
        var column = _columns.FirstOrDefault(c => c.Id == request.BoardColumnId && c.ProjectId == task.ProjectId)
                     ?? throw Invalid("The column must belong to the task's project.");
        task.Title = Required(request.Title, "Task title is required.");
        task.Description = request.Description;
        task.Priority = OrDefault(request.Priority, "Normal");
        task.DueAtUtc = request.DueAtUtc;
        var moved = column.Id != task.ColumnId;
        if (moved)
        {
            task.SortOrder = NextTaskOrder(column.Id);
            task.ColumnId = column.Id;
        }

        Record(userId, task, "TaskUpdated", moved ? $"Moved to {column.Name}" : "Details updated");
        return ToDto(task);
    });

    public void ArchiveTask(Guid userId, Guid taskId, bool archive) => Locked(() =>
    {
        var task = TaskFor(userId, taskId, CanEdit);
        if ((task.ArchivedAtUtc is not null) == archive) throw Invalid(archive ? "The task is already archived." : "The task is not archived.");
        task.ArchivedAtUtc = archive ? Now : null;
        Record(userId, task, archive ? "TaskArchived" : "TaskRestored", archive ? "Archived" : "Restored");
    });

    /// <summary>Archived projects and tasks in the caller's workspaces, newest first.</summary>
    public List<ArchiveItemDto> GetArchive(Guid userId) => Locked(() =>
    {
        var workspaces = _workspaces.Where(w => w.Members.ContainsKey(userId)).ToDictionary(w => w.Id);
        var projects = _projects.Where(p => workspaces.ContainsKey(p.WorkspaceId)).ToDictionary(p => p.Id);
        return projects.Values.Where(p => p.ArchivedAtUtc is not null)
            .Select(p => new ArchiveItemDto("Project", p.Id, p.WorkspaceId, workspaces[p.WorkspaceId].Name, p.Id, p.Name, p.Name, p.ArchivedAtUtc))
            .Concat(_tasks.Where(t => t.ArchivedAtUtc is not null && projects.ContainsKey(t.ProjectId)).Select(t =>
            {
                var p = projects[t.ProjectId];
                return new ArchiveItemDto("Task", t.Id, p.WorkspaceId, workspaces[p.WorkspaceId].Name, p.Id, p.Name, t.Title, t.ArchivedAtUtc);
            }))
            .OrderByDescending(i => i.ArchivedAtUtc).ToList();
    });

    public List<MyTaskDto> GetMyTasks(Guid userId) => Locked(() =>
        (from t in _tasks
         where t.ArchivedAtUtc is null && t.Assignees.Contains(userId)
         let p = _projects.First(p => p.Id == t.ProjectId)
         let w = _workspaces.First(w => w.Id == p.WorkspaceId)
         where p.ArchivedAtUtc is null && w.Members.ContainsKey(userId)
         select new MyTaskDto(t.Id, p.Id, w.Id, w.Name, p.Name, _columns.First(c => c.Id == t.ColumnId).Name, t.Title, t.Priority, t.DueAtUtc))
        .ToList());

    // ── Favourites and activity ───────────────────────────────────────────────

    public List<ProjectFavoriteDto> GetFavorites(Guid userId) => Locked(() =>
        (from f in _favorites
         where f.UserId == userId
         let p = _projects.First(p => p.Id == f.ProjectId)
         let w = _workspaces.First(w => w.Id == p.WorkspaceId)
         where w.Members.ContainsKey(userId)
         orderby f.FavoritedAtUtc descending
         select new ProjectFavoriteDto(p.Id, w.Id, w.Name, p.Name, p.ProjectType, p.AccentHex, f.FavoritedAtUtc))
        .ToList());

    public void SetFavorite(Guid userId, Guid projectId, bool favorite) => Locked(() =>
    {
        ProjectFor(userId, projectId);
        _favorites.RemoveAll(f => f.UserId == userId && f.ProjectId == projectId);
        if (favorite) _favorites.Add(new Favorite(userId, projectId, Now));
    });

    public List<ProjectActivityDto> GetActivity(Guid userId, Guid projectId) => Locked(() =>
    {
        ProjectFor(userId, projectId);
        return _activity.Where(a => a.ProjectId == projectId).Reverse()
            .Select(a => new ProjectActivityDto(a.Id, a.ProjectId, a.TaskId, a.Type, a.Title, a.Detail, "Board", UserById(a.ActorUserId).DisplayName, a.CreatedAtUtc))
            .ToList();
    });
}
