using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PaperPilot.Infrastructure.Documents;

/// <summary>
/// Reads the PDF text layer and plain text files; other types are unsupported here.
/// </summary>
public sealed class NativeDocumentTextExtractor : IDocumentTextExtractor
{
    public async Task<ExtractionResult> ExtractAsync(DocumentRef document, CancellationToken cancellationToken)
    {
        try
        {
            switch (document.FileType)
            {
                case DocumentFileType.Pdf:
                    using (var pdf = PdfDocument.Open(document.Path.FullPath))
                        return ExtractionResult.Succeeded(ExtractionMethod.PdfNativeText, string.Join("\n", pdf.GetPages().Select(page => ContentOrderTextExtractor.GetText(page))));
                case DocumentFileType.PlainText:
                    return ExtractionResult.Succeeded(ExtractionMethod.PlainText, await File.ReadAllTextAsync(document.Path.FullPath, cancellationToken).ConfigureAwait(false));
                default:
                    return ExtractionResult.Failed(ExtractionMethod.Unsupported, "unsupported_type", $"No native text extraction for {document.FileType}.");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ExtractionResult.Failed(document.FileType == DocumentFileType.Pdf ? ExtractionMethod.PdfNativeText : ExtractionMethod.PlainText, "extraction_failed", ex.Message);
        }
    }
}

/// <summary>
/// PDFs use their text layer; with under 32 non-blank characters the pages are rendered and read
/// by OCR, and the page images deleted afterwards. Images go to OCR, text files are read as they are.
/// </summary>
public sealed class CompositeDocumentTextExtractor(
    NativeDocumentTextExtractor nativeExtractor,
    IOcrEngine ocrEngine,
    IPdfPageImageRenderer pageRenderer) : IDocumentTextExtractor
{
    private const int MinimumNativeCharacters = 32;

    public async Task<ExtractionResult> ExtractAsync(DocumentRef document, CancellationToken cancellationToken)
    {
        switch (document.FileType)
        {
            case DocumentFileType.Pdf:
                var native = await nativeExtractor.ExtractAsync(document, cancellationToken).ConfigureAwait(false);
                return native.Success && native.Text.Count(ch => !char.IsWhiteSpace(ch)) >= MinimumNativeCharacters
                    ? native
                    : await OcrPagesAsync(document, cancellationToken).ConfigureAwait(false);
            case DocumentFileType.Png or DocumentFileType.Jpeg or DocumentFileType.Tiff:
                return await ocrEngine.RecognizeAsync(new OcrRequest(document, document.Path.FullPath, ""), cancellationToken).ConfigureAwait(false);
            case DocumentFileType.PlainText:
                return await nativeExtractor.ExtractAsync(document, cancellationToken).ConfigureAwait(false);
            default:
                return ExtractionResult.Failed(ExtractionMethod.Unsupported, "unsupported_type", $"Text cannot be extracted from {document.FileType} files.");
        }
    }

    private async Task<ExtractionResult> OcrPagesAsync(DocumentRef document, CancellationToken cancellationToken)
    {
        var rendered = await pageRenderer.RenderAsync(document, cancellationToken).ConfigureAwait(false);
        if (!rendered.Success)
            return ExtractionResult.Failed(ExtractionMethod.Ocr, rendered.ErrorCode!, rendered.ErrorMessage!);

        try
        {
            var texts = new List<string>();
            foreach (var page in rendered.Pages.OrderBy(page => page.PageNumber))
            {
                var result = await ocrEngine.RecognizeAsync(new OcrRequest(document, page.ImagePath, ""), cancellationToken).ConfigureAwait(false);
                if (!result.Success)
                    return result;
                texts.Add(result.Text);
            }

            return ExtractionResult.Succeeded(ExtractionMethod.Ocr, string.Join("\n", texts));
        }
        finally
        {
            foreach (var page in rendered.Pages)
                File.Delete(page.ImagePath);
            foreach (var folder in rendered.Pages.Select(page => Path.GetDirectoryName(page.ImagePath)!).Distinct())
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                    Directory.Delete(folder);
        }
    }
}
