/*
 * Contract that pulls text from a referenced document and returns an extraction result.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IDocumentTextExtractor
{
    Task<ExtractionResult> ExtractAsync(DocumentRef document, CancellationToken cancellationToken);
}
