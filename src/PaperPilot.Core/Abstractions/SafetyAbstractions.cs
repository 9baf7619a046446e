/*
 * Contracts for guarded file handling: stored approved roots, possibly with a default, path checks
 * on sources and on destinations tied to an approved root id, collision resolution, and moves or
 * renames that can later be undone by action id.
 */
using PaperPilot.Core.Files;
using PaperPilot.Core.Safety;

namespace PaperPilot.Core.Abstractions;

public interface IApprovedRootStore
{
    Task SaveAsync(ApprovedRoot root, CancellationToken cancellationToken);

    Task<IReadOnlyList<ApprovedRoot>> ListAsync(CancellationToken cancellationToken);

    Task<ApprovedRoot?> GetDefaultAsync(CancellationToken cancellationToken);
}

public interface IApprovedPathPolicy
{
    PathValidationResult ValidateSource(LocalPath sourcePath);

    PathValidationResult ValidateDestination(LocalPath destinationPath, Guid approvedRootId);

    CollisionResult ResolveCollision(LocalPath proposedDestination);
}

public interface IControlledFileActionService
{
    Task<FileActionResult> MoveOrRenameAsync(ControlledFileActionCommand command, CancellationToken cancellationToken);

    Task<UndoResult> UndoAsync(Guid actionId, CancellationToken cancellationToken);
}
