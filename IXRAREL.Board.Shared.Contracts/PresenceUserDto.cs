/*
 * User presence entry; status defaults to "Online", avatar and message to null.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record PresenceUserDto(
    Guid UserId,
    string DisplayName,
    string? AvatarData = null,
    string? StatusMessage = null,
    string PresenceStatus = "Online");
