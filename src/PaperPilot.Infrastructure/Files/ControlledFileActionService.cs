using System.Text.Json;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Safety;

namespace PaperPilot.Infrastructure.Files;

/// <summary>
/// Every move is checked by the path policy, verified by hash, recorded and audited, so it can be
/// undone; an undo is itself recorded.
/// </summary>
public sealed class ControlledFileActionService(
    IApprovedPathPolicy pathPolicy,
    IHashService hashService,
    IFileActionStore actionStore,
    IAuditLog auditLog) : IControlledFileActionService
{
    public async Task<FileActionResult> MoveOrRenameAsync(ControlledFileActionCommand command, CancellationToken cancellationToken)
    {
        var source = pathPolicy.ValidateSource(command.SourcePath);
        if (!source.IsValid)
            return FileActionResult.Failed(source.Failure.ToString(), source.Message);

        var collision = pathPolicy.ResolveCollision(command.ProposedDestinationPath);
        var destination = pathPolicy.ValidateDestination(collision.Path, command.ApprovedRootId);
        if (!destination.IsValid)
            return FileActionResult.Failed(destination.Failure.ToString(), destination.Message);

        try
        {
            var before = await hashService.ComputeSha256Async(command.SourcePath, cancellationToken).ConfigureAwait(false);
            Directory.CreateDirectory(Path.GetDirectoryName(collision.Path.FullPath)!);
            File.Move(command.SourcePath.FullPath, collision.Path.FullPath);
            var after = await hashService.ComputeSha256Async(collision.Path, cancellationToken).ConfigureAwait(false);
            if (after != before)
            {
                File.Move(collision.Path.FullPath, command.SourcePath.FullPath);
                return FileActionResult.Failed("hash_mismatch", "The file changed while it was moved; it was moved back.");
            }

            var action = new FileActionRecord(
                Guid.NewGuid(), command.DocumentId, command.ActionType, command.SourcePath, collision.Path, command.Trigger, command.RuleId,
                DateTimeOffset.UtcNow, true, null, before, after, collision.HadCollision ? JsonSerializer.Serialize(collision) : null);
            await actionStore.SaveAsync(action, cancellationToken).ConfigureAwait(false);
            await AuditAsync("File" + command.ActionType, $"{command.ActionType} {action.OriginalPath} -> {action.NewPath}", action, cancellationToken).ConfigureAwait(false);
            return FileActionResult.Succeeded(action);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return FileActionResult.Failed("io_error", ex.Message);
        }
    }

    public async Task<UndoResult> UndoAsync(Guid actionId, CancellationToken cancellationToken)
    {
        var action = await actionStore.GetAsync(actionId, cancellationToken).ConfigureAwait(false);
        if (action is null)
            return UndoResult.Failed("action_not_found", "The file action was not found.");
        if (!action.UndoAvailable || action.UndoneAt is not null)
            return UndoResult.Failed("undo_not_available", "This action was already undone or cannot be undone.");
        if (!File.Exists(action.NewPath.FullPath))
            return UndoResult.Failed("file_missing", $"The file is no longer at {action.NewPath}.");

        var current = await hashService.ComputeSha256Async(action.NewPath, cancellationToken).ConfigureAwait(false);
        if (action.PostActionHash is not null && current != action.PostActionHash)
            return UndoResult.Failed("file_changed", "The file changed since it was moved.");
        if (File.Exists(action.OriginalPath.FullPath))
            return UndoResult.Failed("original_path_taken", $"A file already exists at {action.OriginalPath}.");

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(action.OriginalPath.FullPath)!);
            File.Move(action.NewPath.FullPath, action.OriginalPath.FullPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return UndoResult.Failed("io_error", ex.Message);
        }

        var now = DateTimeOffset.UtcNow;
        await actionStore.MarkUndoneAsync(action.Id, now, cancellationToken).ConfigureAwait(false);
        var undo = new FileActionRecord(
            Guid.NewGuid(), action.DocumentId, action.ActionType, action.NewPath, action.OriginalPath, FileActionTrigger.Undo, null,
            now, false, null, current, current, null);
        await actionStore.SaveAsync(undo, cancellationToken).ConfigureAwait(false);
        await AuditAsync("FileActionUndone", $"Undo {action.NewPath} -> {action.OriginalPath}", undo, cancellationToken).ConfigureAwait(false);
        return UndoResult.Succeeded(undo);
    }

    private Task AuditAsync(string eventType, string message, FileActionRecord action, CancellationToken cancellationToken) =>
        auditLog.RecordAsync(
            AuditEvent.Create(eventType, AuditSeverity.Information, message, action.DocumentId, detailsJson: JsonSerializer.Serialize(new { actionId = action.Id })),
            cancellationToken);
}
