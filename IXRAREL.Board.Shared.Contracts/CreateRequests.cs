/*
 * Immutable positional records hold the input fields for creating projects, columns, tasks, notes,
 * labels, comments and checklist items, plus one role's collaboration permission flags.
 */
using System;

namespace IXRAREL.Board.Shared.Contracts;

public sealed record CollaborationCapabilitiesDto(
    string Role,
    bool CanSendChat,
    bool CanComment,
    bool CanEdit,
    bool CanManageWorkspace);

public sealed record CreateBoardColumnRequest(
    string Name,
    string AccentHex,
    bool IsCompletionColumn);

public sealed record CreateChecklistItemRequest(string Text);

public sealed record CreateProjectNoteRequest(string Title, string Content);

/// <summary>
/// Callers that omit ProjectType get "General".
/// </summary>
public sealed record CreateProjectRequest(
    string Name,
    string Description,
    string AccentHex,
    string ProjectType = "General");

public sealed record CreateTaskCommentRequest(string Body);

public sealed record CreateTaskLabelRequest(
    string Name,
    string AccentHex);

/// <summary>
/// DueAtUtc is nullable, so a task can be created without a due date.
/// </summary>
public sealed record CreateTaskRequest(
    string Title,
    string Description,
    string Priority,
    DateTimeOffset? DueAtUtc);
