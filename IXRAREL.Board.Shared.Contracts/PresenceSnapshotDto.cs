/*
 * Immutable record pairing a workspace id with its users' presence entries.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record PresenceSnapshotDto(
    Guid WorkspaceId,
    IReadOnlyList<PresenceUserDto> Users);
