/*
 * Immutable record for one workspace member; omitted trailing arguments leave avatar and status
 * message null and presence "Offline".
 */
using System;

namespace IXRAREL.Board.Shared.Contracts
{
    public sealed record WorkspaceMemberDto(
      Guid UserId,
      string Email,
      string DisplayName,
      string Role,
      string RoleDisplayName,
      string? AvatarData = null,
      string? StatusMessage = null,
      string PresenceStatus = "Offline");
}
