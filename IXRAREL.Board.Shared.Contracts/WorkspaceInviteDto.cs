/*
 * Immutable record of one workspace invitation; AcceptedAtUtc must be passed, even when null,
 * while ExpiresAtUtc may be omitted.
 */
using System;

namespace IXRAREL.Board.Shared.Contracts
{
    public sealed record WorkspaceInviteDto(
    Guid Id,
    Guid WorkspaceId,
    string Email,
    string Role,
    string Status,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? AcceptedAtUtc,
    DateTimeOffset? ExpiresAtUtc = null);
}
