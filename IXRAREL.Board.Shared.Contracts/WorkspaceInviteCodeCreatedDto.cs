/*
 * Immutable record pairing a code string with its invite-code record.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record WorkspaceInviteCodeCreatedDto(
    string Code,
    WorkspaceInviteCodeDto Invite);
