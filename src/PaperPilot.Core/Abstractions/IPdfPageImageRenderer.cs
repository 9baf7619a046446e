/*
 * Contract that renders a referenced PDF document's pages into a render result.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IPdfPageImageRenderer
{
    Task<PdfPageRenderResult> RenderAsync(DocumentRef document, CancellationToken cancellationToken);
}
