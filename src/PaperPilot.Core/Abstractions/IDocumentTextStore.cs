/*
 * Contract for saving a document's text record together with its document, and for reading the
 * text back by id, which may be absent.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IDocumentTextStore
{
    Task SaveAsync(DocumentTextRecord text, DocumentRecord document, CancellationToken cancellationToken);

    Task<DocumentTextRecord?> GetAsync(Guid documentId, CancellationToken cancellationToken);
}
