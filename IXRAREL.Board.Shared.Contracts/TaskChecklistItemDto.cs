/*
 * Immutable record for one checklist item, linked to its task through TaskId.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record TaskChecklistItemDto(
    Guid Id,
    Guid TaskId,
    string Text,
    bool IsCompleted,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
