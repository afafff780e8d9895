/*
 * Immutable project record; omitted ImageData defaults to null and omitted ProjectType to
 * "General".
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record ProjectDto(
    Guid Id,
    Guid WorkspaceId,
    string Name,
    string Description,
    string AccentHex,
    int SortOrder,
    bool IsArchived,
    string? ImageData = null,
    string ProjectType = "General");
