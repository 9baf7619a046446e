/*
 * Contract for recognizing text from an OCR request and reporting the engine's health.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IOcrEngine
{
    Task<ExtractionResult> RecognizeAsync(OcrRequest request, CancellationToken cancellationToken);

    Task<OcrHealth> GetHealthAsync(CancellationToken cancellationToken);
}
