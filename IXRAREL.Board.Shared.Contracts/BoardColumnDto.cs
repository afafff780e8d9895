/*
 * Represents one board column with its sort position, completion flag, accent value and task
 * cards.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record BoardColumnDto(
    Guid Id,
    Guid ProjectId,
    string Name,
    int SortOrder,
    bool IsCompletionColumn,
    string AccentHex,
    IReadOnlyList<TaskCardDto> Tasks);
