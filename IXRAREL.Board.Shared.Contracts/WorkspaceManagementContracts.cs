/*
 * Request records for creating a workspace and an invite code; an invite defaults to seven days
 * and one use.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record CreateWorkspaceRequest(
    string Name,
    bool IsShared,
    string AccentHex);

public sealed record CreateWorkspaceInviteCodeRequest(
    string Role,
    int ExpiresInDays = 7,
    int MaxUses = 1);
