/*
 * Immutable notice of a project change; DestinationWorkspaceId is nullable, unlike
 * SourceWorkspaceId.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record ProjectLifecycleChangedDto(
    Guid ProjectId,
    Guid SourceWorkspaceId,
    Guid? DestinationWorkspaceId,
    string ProjectName,
    string ChangeType);
