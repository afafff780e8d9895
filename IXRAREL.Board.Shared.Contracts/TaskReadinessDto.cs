/*
 * Immutable record grouping a task's assignees, labels, checklist and attachments; selected labels
 * are held only as Guid ids, beside the full project label list.
 */
using System;
using System.Collections.Generic;

namespace IXRAREL.Board.Shared.Contracts;

public sealed record TaskReadinessDto(
    IReadOnlyList<WorkspaceMemberDto> AvailableAssignees,
    IReadOnlyList<TaskAssigneeDto> Assignees,
    IReadOnlyList<TaskLabelDto> ProjectLabels,
    IReadOnlyList<Guid> SelectedLabelIds,
    IReadOnlyList<TaskChecklistItemDto> Checklist,
    IReadOnlyList<BoardAttachmentDto> Attachments);
