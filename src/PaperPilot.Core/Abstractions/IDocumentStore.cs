/*
 * Contract for persisting document records. A record is created when a file is detected, then
 * updated with its hash and file type, its status and sensitivity flag, or its current path. It
 * can be read back by id or by current path.
 */
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Abstractions;

public interface IDocumentStore
{
    Task<DocumentRecord> CreateDetectedAsync(LocalPath path, FileMetadata metadata, DateTimeOffset detectedAt, CancellationToken cancellationToken);

    Task UpdateHashAndTypeAsync(Guid documentId, FileHash contentHash, DocumentFileType fileType, string mimeType, CancellationToken cancellationToken);

    Task UpdateStatusAsync(Guid documentId, DocumentStatus status, bool? sensitiveFlag, CancellationToken cancellationToken);

    Task UpdateCurrentPathAsync(Guid documentId, LocalPath currentPath, DocumentStatus status, CancellationToken cancellationToken);

    Task<DocumentRecord> GetAsync(Guid documentId, CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so the caller must handle a path that has no record.
    /// </summary>
    Task<DocumentRecord?> FindByCurrentPathAsync(LocalPath currentPath, CancellationToken cancellationToken);
}
