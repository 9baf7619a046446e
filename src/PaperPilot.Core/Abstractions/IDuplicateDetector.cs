/*
 * Contract that checks a content hash for exact duplicates, optionally leaving one document id
 * out.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IDuplicateDetector
{
    Task<DuplicateCheckResult> CheckExactDuplicateAsync(FileHash hash, Guid? excludingDocumentId, CancellationToken cancellationToken);
}
