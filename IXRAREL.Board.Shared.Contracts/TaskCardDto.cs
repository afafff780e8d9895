/*
 * Immutable record describing one task card and the board column it references.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record TaskCardDto(
    Guid Id,
    Guid BoardColumnId,
    string Title,
    string? Description,
    string Priority,
    DateTimeOffset? DueAtUtc,
    int SortOrder,
    bool IsArchived);
