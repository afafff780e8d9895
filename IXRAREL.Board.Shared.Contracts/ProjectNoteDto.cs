/*
 * Immutable record carrying a project note's title, content, author display names and UTC
 * timestamps.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record ProjectNoteDto(
    Guid Id,
    Guid ProjectId,
    string Title,
    string Content,
    string CreatedByDisplayName,
    string UpdatedByDisplayName,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);
