/*
 * Immutable request to perform one file action on a document, from a source path to a proposed
 * destination within an approved root.
 */
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Safety;

public sealed record ControlledFileActionCommand(
    Guid DocumentId,
    FileActionType ActionType,
    LocalPath SourcePath,
    LocalPath ProposedDestinationPath,
    Guid ApprovedRootId,
    FileActionTrigger Trigger,
    Guid? RuleId = null);
