/*
 * Record carrying a single code string, with no format checks applied.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record JoinWorkspaceByCodeRequest(string Code);
