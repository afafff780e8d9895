/*
 * Immutable record of a user's public profile fields, keyed by user id.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record ProfilePublicDto(
    Guid UserId,
    string DisplayName,
    string AvatarData,
    string StatusMessage,
    string PresenceStatus);
