/*
 * Immutable record pairing a user id with a display name.
 */
namespace IXRAREL.Board.Shared.Contracts;

/// <summary>
/// AvatarData is optional and is null when the caller omits it.
/// </summary>
public sealed record TaskAssigneeDto(Guid UserId, string DisplayName, string? AvatarData = null);
