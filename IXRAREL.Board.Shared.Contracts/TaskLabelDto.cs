/*
 * Immutable record for a label that belongs to one project through ProjectId.
 */
using System;

namespace IXRAREL.Board.Shared.Contracts;

public sealed record TaskLabelDto(
    Guid Id,
    Guid ProjectId,
    string Name,
    string AccentHex,
    int SortOrder);
