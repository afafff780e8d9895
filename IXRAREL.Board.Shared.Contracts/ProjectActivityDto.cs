/*
 * Immutable project activity entry; nullable TaskId lets an entry stand without a task.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record ProjectActivityDto(
    Guid Id,
    Guid ProjectId,
    Guid? TaskId,
    string Type,
    string Title,
    string Detail,
    string Source,
    string ActorDisplayName,
    DateTimeOffset CreatedAtUtc);
