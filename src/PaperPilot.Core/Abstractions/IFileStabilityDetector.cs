/*
 * Contract that waits, under a stability policy, until the file at a path is stable, and reports
 * the outcome.
 */
using PaperPilot.Core.Files;
using PaperPilot.Core.Safety;

namespace PaperPilot.Core.Abstractions;

public interface IFileStabilityDetector
{
    Task<FileStabilityResult> WaitUntilStableAsync(LocalPath path, FileStabilityPolicy policy, CancellationToken cancellationToken);
}
