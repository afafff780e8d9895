/*
 * Bundles a project with its board columns, each carrying its own task cards.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record BoardSnapshotDto(
    ProjectDto Project,
    IReadOnlyList<BoardColumnDto> Columns);
