/*
 * Contract that classifies the file at a local path into a file type.
 */
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Abstractions;

public interface IDocumentTypeDetector
{
    Task<DocumentFileType> DetectAsync(LocalPath path, CancellationToken cancellationToken);
}
