/*
 * Bundles a workspace's member and invite lists in one record; InviteCodes is null unless
 * supplied.
 */
using System.Collections.Generic;

namespace IXRAREL.Board.Shared.Contracts
{
    public sealed record WorkspacePeopleDto(
        IReadOnlyList<WorkspaceMemberDto> Members,
        IReadOnlyList<WorkspaceInviteDto> Invites,
        IReadOnlyList<WorkspaceInviteCodeDto>? InviteCodes = null);
}
