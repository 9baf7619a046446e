/*
 * Immutable record of one document's extracted text, both full and normalized, with the extraction
 * method, optional language and optional OCR quality.
 */
namespace PaperPilot.Core.Documents;

public sealed record DocumentTextRecord(
    Guid DocumentId,
    ExtractionMethod ExtractionMethod,
    string? Language,
    string FullText,
    string NormalizedText,
    double? OcrQuality,
    DateTimeOffset ExtractedAt);
