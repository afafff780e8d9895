/*
 * Immutable record for one task comment; avatar and status default to null when omitted.
 */
using System;

namespace IXRAREL.Board.Shared.Contracts;

public sealed record TaskCommentDto(
    Guid Id,
    Guid TaskId,
    Guid UserId,
    string DisplayName,
    string Body,
    DateTimeOffset CreatedAtUtc,
    string? AvatarData = null,
    string? StatusMessage = null);
