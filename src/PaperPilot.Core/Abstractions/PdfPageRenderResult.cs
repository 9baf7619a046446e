/*
 * Result of rendering PDF pages to image files, built through two factories.
 */
namespace PaperPilot.Core.Abstractions;

public sealed record PdfPageRenderResult(
    bool Success,
    IReadOnlyList<RenderedPdfPage> Pages,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static PdfPageRenderResult Succeeded(IReadOnlyList<RenderedPdfPage> pages) =>
        new(true, pages, null, null);

    /// <summary>
    /// A failure carries an empty page list rather than null, so callers can iterate Pages without
    /// a check.
    /// </summary>
    public static PdfPageRenderResult Failed(string errorCode, string errorMessage) =>
        new(false, Array.Empty<RenderedPdfPage>(), errorCode, errorMessage);
}
