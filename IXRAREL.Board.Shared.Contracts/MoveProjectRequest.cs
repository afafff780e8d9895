/*
 * Record naming, by Guid, the workspace a project is moved into.
 */
using System;

namespace IXRAREL.Board.Shared.Contracts;

public sealed record MoveProjectRequest(Guid DestinationWorkspaceId);
