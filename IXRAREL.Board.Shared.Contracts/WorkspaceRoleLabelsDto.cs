/*
 * Immutable record holding one display label for each of four workspace roles.
 */
namespace IXRAREL.Board.Shared.Contracts
{
    public sealed record WorkspaceRoleLabelsDto(
    string Owner,
    string Admin,
    string Member,
    string Viewer);
}
