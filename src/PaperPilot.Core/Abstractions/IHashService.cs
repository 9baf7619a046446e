/*
 * Contract that computes the SHA-256 hash of a local file.
 */
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Abstractions;

public interface IHashService
{
    Task<FileHash> ComputeSha256Async(LocalPath path, CancellationToken cancellationToken);
}
