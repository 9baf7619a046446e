/*
 * Reports whether an OCR backend is usable, with its status and detail text.
 */
namespace PaperPilot.Core.Abstractions;

public sealed record OcrHealth(
    bool IsAvailable,
    string Backend,
    string Status,
    string Detail);
