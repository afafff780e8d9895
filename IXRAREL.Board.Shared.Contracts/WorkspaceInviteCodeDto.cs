/*
 * Immutable invite-code record holding a code preview, role, status, use count beside a maximum,
 * and UTC timestamps where only revocation may be null.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record WorkspaceInviteCodeDto(
    Guid Id,
    Guid WorkspaceId,
    string CodePreview,
    string Role,
    string Status,
    int UseCount,
    int MaxUses,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? RevokedAtUtc);
