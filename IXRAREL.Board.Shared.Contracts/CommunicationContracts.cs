/*
 * Immutable records for direct messaging: a send request holding only the body, a per-partner
 * conversation summary with presence and unread count, a single message, and a read notice naming
 * reader and partner.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record SendDirectMessageRequest(string Body);

public sealed record DirectMessageConversationDto(
    Guid UserId,
    string DisplayName,
    string? AvatarData,
    string PresenceStatus,
    string? LastMessage,
    DateTimeOffset? LastMessageAtUtc,
    int UnreadCount);

/// <summary>
/// ReadAtUtc is nullable, so a message can be represented before any read time is set.
/// </summary>
public sealed record DirectMessageDto(
    Guid Id,
    Guid SenderUserId,
    Guid RecipientUserId,
    string SenderDisplayName,
    string Body,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ReadAtUtc);

public sealed record DirectMessageReadDto(
    Guid ReaderUserId,
    Guid OtherUserId,
    DateTimeOffset ReadAtUtc);
