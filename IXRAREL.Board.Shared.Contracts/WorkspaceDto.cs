/*
 * Immutable workspace record; image data and the caller's role default to null when omitted.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record WorkspaceDto(
    Guid Id,
    string Name,
    bool IsShared,
    string AccentHex,
    string? ImageData = null,
    string? CurrentUserRole = null);
