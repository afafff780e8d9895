/*
 * Carries an issued token, its UTC expiry time, and the signed-in user's details.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record AuthResponse(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    UserDto User);
