/*
 * Immutable record carrying one label string each for the owner, admin, member and viewer roles.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record UpdateWorkspaceRoleLabelsRequest(
    string Owner,
    string Admin,
    string Member,
    string Viewer);
