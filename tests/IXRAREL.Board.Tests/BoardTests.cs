using IXRAREL.Board.Shared.Contracts;
using Xunit;

namespace IXRAREL.Board.Tests;

/// <summary>
/// The "server" collection hands every test the same BoardServerFixture, started once; sign-ups use
/// GUID-suffixed emails, so tests stay apart on it.
/// </summary>
[Collection("server")]
public sealed class BoardTests(BoardServerFixture server)
{
    [Fact]
    public async Task A_new_project_has_three_columns_and_its_tasks_move_within_it()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var workspace = await api.OwnWorkspaceAsync();
        // ProjectWithTaskAsync returns the board as read after the task was added, so column 0
        // already holds the task.
        var (board, task) = await api.ProjectWithTaskAsync(workspace.Id);

        // A new project gets exactly these three columns in this order, and only the last is a
        // completion column.
        Assert.Equal(["To Do", "In Progress", "Done"], board.Columns.Select(c => c.Name));
        Assert.Equal([false, false, true], board.Columns.Select(c => c.IsCompletionColumn));
        Assert.Equal(task.Id, board.Columns[0].Tasks.Single().Id);
        Assert.Equal(board.Project.Id, Assert.Single(await api.GetProjectsAsync(workspace.Id)).Id);

        // Moving a task works by sending the destination column id in the update; the board read
        // back afterwards shows the task gone from To Do and present in Done.
        var done = board.Columns[2].Id;
        var moved = await api.UpdateTaskAsync(task.Id, new UpdateTaskRequest("Write docs", "now", "High", null, done));
        Assert.Equal(done, moved.BoardColumnId);
        var after = (await api.GetBoardAsync(board.Project.Id))!;
        Assert.Empty(after.Columns[0].Tasks);
        Assert.Single(after.Columns[2].Tasks);

        // A second project in the same workspace has valid columns of its own, but they must be
        // refused for a task of the first project.
        var (other, _) = await api.ProjectWithTaskAsync(workspace.Id);
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            api.UpdateTaskAsync(task.Id, new UpdateTaskRequest("Write docs", "", "High", null, other.Columns[0].Id)));
        Assert.Equal("The column must belong to the task's project.", wrong.Message);
        // A whitespace-only title is rejected even though the target column exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.CreateTaskAsync(done, new CreateTaskRequest(" ", "", "Normal", null)));

        // The update replaces name, description, colour and project type together; only name and
        // type are checked here.
        var renamed = await api.UpdateProjectAsync(board.Project.Id, new UpdateProjectRequest("Relaunch", "v2", "#000000", "Software / App"));
        Assert.Equal(("Relaunch", "Software / App"), (renamed.Name, renamed.ProjectType));
        // Uploading returns the project with its image inlined as a data URL of the uploaded
        // bytes, and removing it sets ImageData back to null.
        Assert.Equal("data:image/webp;base64,CQ==", (await api.UploadProjectImageAsync(board.Project.Id, BoardSteps.TempFile("p.webp", [9]))).ImageData);
        Assert.Null((await api.RemoveProjectImageAsync(board.Project.Id)).ImageData);
    }

    [Fact]
    public async Task Readiness_edits_assignees_labels_and_checklist()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (board, task) = await owner.ProjectWithTaskAsync(workspace.Id);
        // The member joins through an invite code with the Member role; the stranger has an
        // account and workspace of its own but no link to this one.
        var (_, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        var (stranger, strangerAuth) = await server.SignUpAsync("Stranger");

        await owner.UpdateTaskAssigneesAsync(task.Id, [ownerAuth.User.Id, memberAuth.User.Id]);
        // An empty colour is accepted, and the readiness read below expects the label back with a
        // fixed default accent.
        var label = await owner.CreateProjectLabelAsync(board.Project.Id, "Bug", "");
        await owner.UpdateTaskLabelsAsync(task.Id, [label.Id]);
        var first = await owner.AddChecklistItemAsync(task.Id, "Draft");
        await owner.AddChecklistItemAsync(task.Id, "Review");
        // The with-expression sends every field of the returned item back, here marking Draft
        // completed and giving it sort order 5.
        await owner.UpdateChecklistItemAsync(first with { IsCompleted = true, SortOrder = 5 });

        var readiness = await owner.GetTaskReadinessAsync(task.Id);
        // AvailableAssignees holds the workspace members, owner and member; the stranger is not
        // among them.
        Assert.Equal(2, readiness.AvailableAssignees.Count);
        Assert.Equal(2, readiness.Assignees.Count);
        Assert.Equal([label.Id], readiness.SelectedLabelIds);
        Assert.Equal("#A735FF", readiness.ProjectLabels.Single().AccentHex);
        // The checklist is read in sort order, so Draft's new order of 5 places it after Review.
        Assert.Equal(["Review", "Draft"], readiness.Checklist.Select(i => i.Text));
        Assert.True(readiness.Checklist[1].IsCompleted);
        // GetMyTasksAsync lists the tasks assigned to the caller; the owner was assigned above, so
        // this single task shows.
        Assert.Equal("Write docs", Assert.Single(await owner.GetMyTasksAsync()).Title);

        var notMember = await Assert.ThrowsAsync<InvalidOperationException>(() => owner.UpdateTaskAssigneesAsync(task.Id, [strangerAuth.User.Id]));
        Assert.Equal("Only workspace members can be assigned.", notMember.Message);
        // The stranger's label belongs to a project in the stranger's own workspace, so attaching
        // it to this task must fail.
        var strangerLabel = await stranger.CreateProjectLabelAsync((await stranger.ProjectWithTaskAsync((await stranger.OwnWorkspaceAsync()).Id)).Board.Project.Id, "X", null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.UpdateTaskLabelsAsync(task.Id, [strangerLabel.Id]));

        // Deleting a label also removes it from the task, and deleting Draft leaves only Review in
        // the checklist.
        await owner.DeleteProjectLabelAsync(board.Project.Id, label.Id);
        await owner.DeleteChecklistItemAsync(first.Id);
        readiness = await owner.GetTaskReadinessAsync(task.Id);
        Assert.Empty(readiness.SelectedLabelIds);
        Assert.Single(readiness.Checklist);
    }

    [Fact]
    public async Task An_attachment_uploads_downloads_the_same_bytes_and_deletes()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var (board, task) = await api.ProjectWithTaskAsync((await api.OwnWorkspaceAsync()).Id);
        // These are 3000 bytes whose values cycle from 0 to 255, so a truncated or reordered
        // download would show up as a mismatch.
        var bytes = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();

        var uploaded = await api.UploadTaskAttachmentAsync(task.Id, BoardSteps.TempFile("spec.bin", bytes));
        // The returned attachment records the original name, the exact size, the owning task and
        // the uploader's display name.
        Assert.Equal(("spec.bin", 3000L, task.Id, "Ann"), (uploaded.FileName, uploaded.SizeBytes, uploaded.TaskId!.Value, uploaded.UploadedByDisplayName));
        Assert.Equal(uploaded.Id, (await api.GetTaskReadinessAsync(task.Id)).Attachments.Single().Id);
        // A task attachment does not count as a project file; only files uploaded to the project
        // itself appear in that list.
        Assert.Empty(await api.GetProjectFilesAsync(board.Project.Id));

        // The download is written to a temporary file, which is then compared byte for byte.
        var path = await api.DownloadAttachmentToTempAsync(uploaded);
        Assert.Equal(bytes, File.ReadAllBytes(path));

        await api.DeleteAttachmentAsync(uploaded.Id);
        Assert.Empty((await api.GetTaskReadinessAsync(task.Id)).Attachments);
        // After deletion, the same attachment can no longer be downloaded.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadAttachmentToTempAsync(uploaded));
    }

    [Fact]
    public async Task Project_files_and_gifs_come_from_the_stored_files()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var (board, _) = await api.ProjectWithTaskAsync((await api.OwnWorkspaceAsync()).Id);
        var (outsider, _) = await server.SignUpAsync("Outsider");

        // This is a project-level upload, so the returned attachment has no TaskId, and both
        // uploads appear in the project's files.
        var file = await api.UploadProjectFileAsync(board.Project.Id, BoardSteps.TempFile("party-cat.gif", [71, 73, 70]));
        await api.UploadProjectFileAsync(board.Project.Id, BoardSteps.TempFile("notes.txt", [1]));

        Assert.Null(file.TaskId);
        Assert.Equal(2, (await api.GetProjectFilesAsync(board.Project.Id)).Count);
        // The query is padded and upper case yet still matches party-cat.gif, so the search trims
        // and ignores case; notes.txt never matches.
        var found = await api.SearchGifsAsync(" CAT ");
        var gif = Assert.Single(found.Results);
        Assert.True(found.ProviderConfigured);
        // The GIF result points at the attachment's download route on this server and is titled
        // with the file name minus its extension.
        Assert.Equal(($"{server.BaseUrl}/api/attachments/{file.Id}/download", "party-cat"), (gif.PreviewUrl, gif.Title));
        Assert.Empty((await api.SearchGifsAsync("dog")).Results);
        Assert.Single((await api.GetTrendingGifsAsync()).Results);
        // Trending draws only on files the caller can reach: Ann sees her GIF, while the outsider,
        // who shares no workspace, sees none.
        Assert.Empty((await outsider.GetTrendingGifsAsync()).Results);
    }

    [Fact]
    public async Task Columns_are_added_renamed_and_deleted_only_when_empty()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var (board, _) = await api.ProjectWithTaskAsync((await api.OwnWorkspaceAsync()).Id);

        var review = await api.CreateColumnAsync(board.Project.Id, new CreateBoardColumnRequest("Review", "#00FF00", false));
        // With the three default columns present, the new column is appended with sort order 3.
        Assert.Equal(3, review.SortOrder);
        // The update sets name, colour, completion flag and sort order together, making QA a
        // second completion column.
        var renamed = await api.UpdateColumnAsync(review.Id, new UpdateBoardColumnRequest("QA", "#00FF00", true, 1));
        Assert.Equal(("QA", true), (renamed.Name, renamed.IsCompletionColumn));

        // To Do still holds the task, so deleting it is refused; the empty QA column is deleted,
        // and three columns remain.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.DeleteColumnAsync(board.Columns[0].Id));
        Assert.Equal("Move or delete this column's tasks before deleting it.", refused.Message);
        await api.DeleteColumnAsync(review.Id);
        Assert.Equal(3, (await api.GetBoardAsync(board.Project.Id))!.Columns.Count);
    }

    [Fact]
    public async Task Archived_tasks_and_projects_leave_the_board_and_restore()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var workspace = await api.OwnWorkspaceAsync();
        var (board, task) = await api.ProjectWithTaskAsync(workspace.Id);

        // Archiving hides the task from its column, and archiving it a second time is refused.
        await api.ArchiveTaskAsync(task.Id);
        Assert.Empty((await api.GetBoardAsync(board.Project.Id))!.Columns[0].Tasks);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ArchiveTaskAsync(task.Id));
        // Archiving a project reports an Archived change with its source workspace and drops the
        // project from that workspace's list.
        var archived = await api.ArchiveProjectAsync(board.Project.Id);
        Assert.Equal(("Archived", workspace.Id), (archived.ChangeType, archived.SourceWorkspaceId));
        Assert.Empty(await api.GetProjectsAsync(workspace.Id));
        // The kinds are sorted before comparing because the archive's order is not what this
        // checks.
        Assert.Equal(["Project", "Task"], (await api.GetArchiveAsync()).Select(i => i.Kind).Order());

        // Restoring both items empties the archive, and the task reappears in To Do.
        await api.RestoreProjectAsync(board.Project.Id);
        await api.RestoreTaskAsync(task.Id);
        Assert.Empty(await api.GetArchiveAsync());
        Assert.Single((await api.GetBoardAsync(board.Project.Id))!.Columns[0].Tasks);
    }

    [Fact]
    public async Task A_move_needs_edit_rights_in_the_destination_and_delete_removes_the_project()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var home = await api.OwnWorkspaceAsync();
        var (board, _) = await api.ProjectWithTaskAsync(home.Id);
        var (other, _) = await server.SignUpAsync("Bob");
        var otherHome = await other.OwnWorkspaceAsync();
        // Ann joins Bob's workspace as a Viewer, which gives her access there but no edit rights.
        var code = await other.CreateWorkspaceInviteCodeAsync(otherHome.Id, new CreateWorkspaceInviteCodeRequest("Viewer"));
        await api.JoinWorkspaceByCodeAsync(code.Code);

        // Moving needs edit rights in the destination, so as a Viewer Ann is refused with her role
        // named in the message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.MoveProjectAsync(board.Project.Id, otherHome.Id));
        Assert.Equal("Your role (Viewer) does not allow this.", refused.Message);

        // Ann can edit a workspace she creates herself, so the move succeeds and reports both
        // source and destination.
        var team = await api.CreateWorkspaceAsync(new CreateWorkspaceRequest("Team", true, "#123456"));
        var moved = await api.MoveProjectAsync(board.Project.Id, team.Id);
        Assert.Equal(("Moved", home.Id, team.Id), (moved.ChangeType, moved.SourceWorkspaceId, moved.DestinationWorkspaceId!.Value));
        Assert.Empty(await api.GetProjectsAsync(home.Id));
        Assert.Single(await api.GetProjectsAsync(team.Id));

        // Deleting reports a Deleted change, after which reading the board fails.
        Assert.Equal("Deleted", (await api.DeleteProjectAsync(board.Project.Id)).ChangeType);
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetBoardAsync(board.Project.Id));
    }

    [Fact]
    public async Task Favourites_notes_and_activity()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        // Eve joins as a Member before the project exists, yet she can still edit its notes below.
        var (editor, _) = await server.AddMemberAsync(api, (await api.OwnWorkspaceAsync()).Id, "Member", "Eve");
        var (board, task) = await api.ProjectWithTaskAsync((await api.OwnWorkspaceAsync()).Id);

        // Adding the same favourite twice leaves a single entry, named after the project.
        await api.AddFavoriteProjectAsync(board.Project.Id);
        await api.AddFavoriteProjectAsync(board.Project.Id);
        Assert.Equal("Launch", Assert.Single(await api.GetFavoriteProjectsAsync()).ProjectName);
        await api.RemoveFavoriteProjectAsync(board.Project.Id);
        Assert.Empty(await api.GetFavoriteProjectsAsync());

        // An empty title is stored as "Untitled note"; Eve's edit keeps Ann as the creator and
        // records Eve as the last editor.
        var note = await api.CreateProjectNoteAsync(board.Project.Id, "", "first");
        var edited = await editor.UpdateProjectNoteAsync(note.Id, "Plan", "second");
        Assert.Equal(("Untitled note", "Plan", "Ann", "Eve"), (note.Title, edited.Title, edited.CreatedByDisplayName, edited.UpdatedByDisplayName));
        await api.DeleteProjectNoteAsync(note.Id);
        Assert.Empty(await api.GetProjectNotesAsync(board.Project.Id));

        await api.AddTaskCommentAsync(task.Id, "looks good");
        await api.ArchiveTaskAsync(task.Id);
        var activity = await api.GetProjectActivityAsync(board.Project.Id);
        // Activity is listed newest first and holds only these three entries, so favourites and
        // notes add none.
        Assert.Equal(["TaskArchived", "CommentAdded", "TaskCreated"], activity.Select(a => a.Type));
        Assert.Equal("Ann", activity[0].ActorDisplayName);
    }
}
