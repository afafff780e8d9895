/*
 * Immutable record wrapping a single message body string for sending.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record SendChatMessageRequest(string Body);
