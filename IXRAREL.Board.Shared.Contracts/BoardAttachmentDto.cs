/*
 * Describes one uploaded file belonging to a project, and optionally to one task when TaskId is
 * set.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record BoardAttachmentDto(
    Guid Id,
    Guid ProjectId,
    Guid? TaskId,
    string FileName,
    string ContentType,
    long SizeBytes,
    string UploadedByDisplayName,
    DateTimeOffset CreatedAtUtc);
