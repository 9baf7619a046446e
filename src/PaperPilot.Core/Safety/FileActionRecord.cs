/*
 * Immutable record of one performed file action: the original and new paths, its trigger, optional
 * rule, time, undo state, optional before and after hashes, and collision-handling JSON.
 */
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Safety;

public sealed record FileActionRecord(
    Guid Id,
    Guid DocumentId,
    FileActionType ActionType,
    LocalPath OriginalPath,
    LocalPath NewPath,
    FileActionTrigger Trigger,
    Guid? RuleId,
    DateTimeOffset PerformedAt,
    bool UndoAvailable,
    DateTimeOffset? UndoneAt,
    FileHash? PreActionHash,
    FileHash? PostActionHash,
    string? CollisionHandlingJson);
