/*
 * Carries out the user's choices for one document in the review queue. Each action reads the
 * document and its saved analysis, asks the controlled file action service to move or rename the
 * file, and writes the new path and status back. Every successful step ends with an audit event
 * written through AuditAsync. Approve and undo work as a pair. Approve sets the document to
 * Organized at the path the action reports. Undo finds the latest recorded action for the
 * document, restores its original path and sets the status back to AwaitingReview. Learning a rule
 * reads only the saved analysis draft.
 */
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;

namespace PaperPilot.Application.Processing;

/// <summary>
/// The user's decisions on a reviewed document: approve (file it), ignore, undo the last file
/// action, and learn a rule from it.
/// </summary>
public sealed class ReviewActionService(
    IDocumentStore documentStore,
    IDocumentAnalysisStore analysisStore,
    IApprovedRootStore approvedRootStore,
    IControlledFileActionService fileActionService,
    IFileActionStore fileActionStore,
    IAuditLog auditLog,
    IRuleStore ruleStore,
    IDestinationSuggester destinationSuggester)
{
    public async Task<FileActionResult> ApproveAsync(Guid documentId, string? fileName, CancellationToken cancellationToken)
    {
        // With the SQLite store, an unknown id throws KeyNotFoundException here instead of
        // returning a failed result.
        var document = await documentStore.GetAsync(documentId, cancellationToken).ConfigureAwait(false);
        var analysis = await analysisStore.GetAsync(documentId, cancellationToken).ConfigureAwait(false);
        // Needs both the AwaitingReview status and a saved analysis. A document that is already
        // Organized or Ignored, or has no analysis row, gets a failed result and nothing is moved.
        if (document.Status != DocumentStatus.AwaitingReview || analysis is null)
            return FileActionResult.Failed("not_awaiting_review", $"The document is {document.Status}, not awaiting review.");

        // The root recorded on the analysis is used if it is still among the approved roots. If it
        // was removed, or the analysis has none, the default root is used instead; in the SQLite
        // store that is the first root saved.
        var root = (await approvedRootStore.ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(candidate => candidate.Id == analysis.ApprovedRootId)
            ?? await approvedRootStore.GetDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (root is null)
            return FileActionResult.Failed("no_approved_root", "Add an approved root to file documents into.");

        // A name typed by the user keeps only its stem, and the extension always comes from the
        // current file. For example, "Invoice.txt" for a file at C:\in\scan.pdf becomes
        // "Invoice.pdf". Blank or whitespace input falls back to the analysis' suggested filename.
        var name = string.IsNullOrWhiteSpace(fileName)
            ? analysis.SuggestedFilename
            : Path.GetFileNameWithoutExtension(fileName.Trim()) + Path.GetExtension(document.CurrentPath.FullPath);
        var destination = destinationSuggester.Suggest(analysis.Draft, root, name);
        // An ordinal string comparison of the two parent directories picks the action type: same
        // folder means Rename, anything else means Move. Paths that differ only in letter case
        // therefore count as different folders.
        var sameFolder = Path.GetDirectoryName(destination.DestinationPath.FullPath) == Path.GetDirectoryName(document.CurrentPath.FullPath);
        var result = await fileActionService.MoveOrRenameAsync(new ControlledFileActionCommand(
            documentId, sameFolder ? FileActionType.Rename : FileActionType.Move, document.CurrentPath, destination.DestinationPath, root.Id, FileActionTrigger.UserApproval), cancellationToken).ConfigureAwait(false);
        // The document row changes only after the file action reports success. The new path is
        // taken from the returned action, not from the suggested destination.
        if (result.Success)
        {
            await documentStore.UpdateCurrentPathAsync(documentId, result.Action!.NewPath, DocumentStatus.Organized, cancellationToken).ConfigureAwait(false);
            await AuditAsync("DocumentApproved", $"Approved and filed to {result.Action.NewPath}.", documentId, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    public async Task IgnoreAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // This read exists only for its side effect: with the SQLite store, an unknown id throws
        // before any status is written.
        await documentStore.GetAsync(documentId, cancellationToken).ConfigureAwait(false);
        // Passing null for the sensitive flag leaves the stored flag as it is; the SQLite store
        // does this with COALESCE.
        await documentStore.UpdateStatusAsync(documentId, DocumentStatus.Ignored, null, cancellationToken).ConfigureAwait(false);
        await AuditAsync("DocumentIgnoredByUser", "The document was ignored.", documentId, cancellationToken).ConfigureAwait(false);
    }

    public async Task<UndoResult> UndoLastActionAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // Only the newest action for the document is considered. The SQLite store picks the latest
        // performed time and breaks ties by insert order.
        var action = await fileActionStore.GetLatestForDocumentAsync(documentId, cancellationToken).ConfigureAwait(false);
        if (action is null)
            return UndoResult.Failed("no_action", "The document has no file action to undo.");

        var result = await fileActionService.UndoAsync(action.Id, cancellationToken).ConfigureAwait(false);
        if (result.Success)
        {
            // The action's original path is restored, and the status goes back to AwaitingReview
            // so the document shows in the review queue again.
            await documentStore.UpdateCurrentPathAsync(documentId, action.OriginalPath, DocumentStatus.AwaitingReview, cancellationToken).ConfigureAwait(false);
            await AuditAsync("DocumentActionUndone", $"Moved back to {action.OriginalPath}.", documentId, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// Class and organization (Equals) become the condition and the analysis' category the action;
    /// a learnt rule never files automatically.
    /// </summary>
    public async Task<UserRule> CreateRuleFromDocumentAsync(Guid documentId, CancellationToken cancellationToken)
    {
        // Throws, rather than returning a result, when no analysis has been saved for the
        // document.
        var analysis = await analysisStore.GetAsync(documentId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The document has not been analysed.");
        var draft = analysis.Draft;
        var now = DateTimeOffset.UtcNow;
        // If no organization was extracted, the name falls back to "<class> from any
        // organization", but the condition still stores the null organization as it is. The same
        // instant is passed for both timestamps, so they start out equal.
        var rule = new UserRule(
            Guid.NewGuid(), $"{draft.DocumentClass} from {draft.Fields.Organization ?? "any organization"}", 100, true,
            new RuleCondition(draft.DocumentClass, draft.Fields.Organization, RuleStringMatchKind.Equals, null, RuleStringMatchKind.Equals),
            new RuleAction(draft.SuggestedCategory, null, false), true, now, now, null, 0);
        // Each call creates a fresh Guid, and SaveAsync inserts or replaces by that id. Learning
        // twice from the same document therefore stores two separate rules.
        await ruleStore.SaveAsync(rule, cancellationToken).ConfigureAwait(false);
        await AuditAsync("RuleCreated", $"Rule '{rule.Name}' learnt from the document.", documentId, cancellationToken).ConfigureAwait(false);
        return rule;
    }

    /// <summary>
    /// Every event from this service has Information severity and is tied to the document id.
    /// </summary>
    private Task AuditAsync(string eventType, string message, Guid documentId, CancellationToken cancellationToken) =>
        auditLog.RecordAsync(AuditEvent.Create(eventType, AuditSeverity.Information, message, documentId), cancellationToken);
}
