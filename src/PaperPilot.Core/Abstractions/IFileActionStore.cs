/*
 * Contract for the log of file actions. It saves actions, looks one up by id or takes the newest
 * for a document, and marks an action undone at a time the caller supplies.
 */
using PaperPilot.Core.Safety;

namespace PaperPilot.Core.Abstractions;

public interface IFileActionStore
{
    Task SaveAsync(FileActionRecord action, CancellationToken cancellationToken);

    Task<FileActionRecord?> GetAsync(Guid actionId, CancellationToken cancellationToken);

    Task<FileActionRecord?> GetLatestForDocumentAsync(Guid documentId, CancellationToken cancellationToken);

    Task MarkUndoneAsync(Guid actionId, DateTimeOffset undoneAt, CancellationToken cancellationToken);
}
