/*
 * Record carrying an email and a role string, neither of them validated.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record InviteWorkspaceMemberRequest(string Email, string Role);
