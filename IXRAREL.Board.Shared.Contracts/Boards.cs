/*
 * Immutable records carrying board data between components: typing status, project favorites,
 * archived items, an ownership transfer request and the start of a Discord sign-in. As records,
 * instances compare by value.
 */
namespace IXRAREL.Board.Shared.Contracts;

/// <summary>
/// The three trailing IDs default to null, so callers can leave them out.
/// </summary>
public sealed record TypingIndicatorDto(
    string Scope,
    Guid UserId,
    string DisplayName,
    bool IsTyping,
    Guid? WorkspaceId = null,
    Guid? ProjectId = null,
    Guid? OtherUserId = null);

public sealed record ProjectFavoriteDto(
    Guid ProjectId,
    Guid WorkspaceId,
    string WorkspaceName,
    string ProjectName,
    string ProjectType,
    string AccentHex,
    DateTimeOffset FavoritedAtUtc);

/// <summary>
/// ArchivedAtUtc is nullable, so an item may carry no archive time.
/// </summary>
public sealed record ArchiveItemDto(
    string Kind,
    Guid Id,
    Guid WorkspaceId,
    string WorkspaceName,
    Guid ProjectId,
    string ProjectName,
    string Title,
    DateTimeOffset? ArchivedAtUtc);

public sealed record TransferWorkspaceOwnershipRequest(Guid NewOwnerUserId);

/// <summary>
/// Message defaults to null when not supplied.
/// </summary>
public sealed record DiscordAuthStartDto(
    bool Available,
    string AuthorizationUrl,
    string State,
    string? Message = null);
