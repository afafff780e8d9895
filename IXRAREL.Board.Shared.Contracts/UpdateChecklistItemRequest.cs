/*
 * Immutable record holding a checklist item's text, completion state and sort position.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record UpdateChecklistItemRequest(
    string Text,
    bool IsCompleted,
    int SortOrder);
