/*
 * Immutable, positional request payloads that carry the new values for updating profiles,
 * projects, notes, tasks and workspaces; being records, two requests with equal values compare as
 * equal.
 */
using System;
using System.Collections.Generic;

namespace IXRAREL.Board.Shared.Contracts
{
    public sealed record UpdateProfileRequest(string DisplayName, string StatusMessage, string PresenceStatus);

    public sealed record UpdateProjectNoteRequest(string Title, string Content);

    /// <summary>
    /// When a caller leaves out ProjectType, it is filled in as "General".
    /// </summary>
    public sealed record UpdateProjectRequest(string Name, string Description, string AccentHex, string ProjectType = "General");

    public sealed record UpdateTaskAssigneesRequest(IReadOnlyList<Guid> UserIds);

    public sealed record UpdateTaskLabelsRequest(IReadOnlyList<Guid> LabelIds);

    /// <summary>
    /// DueAtUtc is nullable, so a request can carry no due date.
    /// </summary>
    public sealed record UpdateTaskRequest(string Title, string Description, string Priority, DateTimeOffset? DueAtUtc, Guid BoardColumnId);

    public sealed record UpdateWorkspaceMemberRoleRequest(string Role);

    public sealed record UpdateWorkspaceRequest(string Name, bool IsShared, string AccentHex);
}
