/*
 * Immutable records carry login credentials, Discord sign-in poll results and GIF search results.
 * They hold data only, with no behaviour or validation.
 */
using System.Collections.Generic;

namespace IXRAREL.Board.Shared.Contracts;

public sealed record LoginRequest(string Email, string Password);
/// <summary>
/// Only Status is required. Every other member defaults to null, so a poll result may carry any
/// subset of them.
/// </summary>
public sealed record DiscordAuthPollDto(
    string Status,
    AuthResponse? Auth = null,
    string? Error = null,
    string? ExistingBoardDisplayName = null,
    string? DiscordDisplayName = null,
    DiscordConnectionDto? Connection = null);

public sealed record GifSearchResponseDto(
    IReadOnlyList<GifSearchResultDto> Results,
    bool ProviderConfigured);

public sealed record DiscordConnectionDto(
    bool Linked,
    string? DiscordUserId = null,
    string? DiscordDisplayName = null);

public sealed record GifSearchResultDto(
    string Id,
    string? Title,
    string PreviewUrl,
    string ShareUrl);
