/*
 * Immutable record carrying a column's name, accent colour, completion flag and sort position.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record UpdateBoardColumnRequest(
    string Name,
    string AccentHex,
    bool IsCompletionColumn,
    int SortOrder);
