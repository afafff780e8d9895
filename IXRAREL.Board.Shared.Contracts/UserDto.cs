/*
 * Immutable user record; avatar and status default to null, presence to "Online".
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record UserDto(
    Guid Id,
    string Email,
    string DisplayName,
    string? AvatarData = null,
    string? StatusMessage = null,
    string PresenceStatus = "Online");
