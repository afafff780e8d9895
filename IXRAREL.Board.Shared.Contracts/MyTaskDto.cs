/*
 * Immutable record carrying one task plus its workspace, project and column names.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record MyTaskDto(
    Guid TaskId,
    Guid ProjectId,
    Guid WorkspaceId,
    string WorkspaceName,
    string ProjectName,
    string ColumnName,
    string Title,
    string Priority,
    DateTimeOffset? DueAtUtc);
