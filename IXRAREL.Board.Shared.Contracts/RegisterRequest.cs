/*
 * Immutable record bundling an email, password and display name into one request.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record RegisterRequest(string Email, string Password, string DisplayName);
