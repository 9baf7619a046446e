/*
 * Checks text extraction using real external tools. The composite extractor reads a PDF's text
 * layer or a plain text file directly, and reports other types as unsupported. For images and
 * image-only PDFs it falls back to OCR, rendering pages with pdftoppm and reading them with
 * Tesseract. WritePdf builds the test PDFs with PdfPig. RecordingRenderer wraps the renderer to
 * list the page images, so the test can show they are deleted after OCR.
 */
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Infrastructure.Documents;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PaperPilot.Tests;

public sealed class TextExtractionTests : IDisposable
{
    private readonly TempFolder _temp = new();
    /// <summary>
    /// Real command-line programs. The OCR tests and the health check expect both to be installed.
    /// </summary>
    private readonly PopplerCommandLinePdfPageRenderer _renderer = new(new PopplerPdfRendererOptions("pdftoppm", 200, "png"));
    private readonly TesseractCommandLineOcrEngine _ocr = new(new TesseractOcrOptions("tesseract", "eng"));

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Writes a one-page PDF holding either the given text or the given PNG.
    /// </summary>
    public static string WritePdf(string path, string? text, byte[]? png = null)
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // Text goes in 24-point Helvetica near the top of the page. The PNG covers the whole A4
        // page (595 by 842 points), so passing null text gives an image-only PDF with no text
        // layer.
        if (text is not null)
            page.AddText(text, 24, new PdfPoint(40, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        if (png is not null)
            page.AddPng(png, new PdfRectangle(0, 0, 595, 842));
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Each reference gets a fresh id.
    /// </summary>
    private static DocumentRef Ref(string path, DocumentFileType type) => new(Guid.NewGuid(), LocalPath.From(path), type);

    private sealed class RecordingRenderer(IPdfPageImageRenderer inner) : IPdfPageImageRenderer
    {
        public List<string> Images { get; } = [];

        public async Task<PdfPageRenderResult> RenderAsync(DocumentRef document, CancellationToken cancellationToken)
        {
            // Records every page image the inner renderer produced, before returning its result,
            // so the paths survive the extractor's cleanup for the checks below.
            var result = await inner.RenderAsync(document, cancellationToken);
            Images.AddRange(result.Pages.Select(page => page.ImagePath));
            return result;
        }
    }

    [Fact]
    public async Task ReadsThePdfTextLayerAndTextFilesAndRefusesOtherTypes()
    {
        var extractor = new CompositeDocumentTextExtractor(new NativeDocumentTextExtractor(), _ocr, _renderer);
        // A PDF with a text layer is read natively, without OCR.
        var pdf = await extractor.ExtractAsync(Ref(WritePdf(Path.Combine(_temp.Root, "a.pdf"), "Invoice from Northwind Energy total 42.00"), DocumentFileType.Pdf), default);
        Assert.Equal(ExtractionMethod.PdfNativeText, pdf.Method);
        Assert.Contains("Northwind Energy", pdf.Text);

        var text = await extractor.ExtractAsync(Ref(_temp.Write("a.txt", "plain words"), DocumentFileType.PlainText), default);
        Assert.Equal((true, ExtractionMethod.PlainText, "plain words"), (text.Success, text.Method, text.Text));

        // A .docx file is refused as Unsupported even though it exists.
        var other = await extractor.ExtractAsync(Ref(_temp.Write("a.docx", "x"), DocumentFileType.WordDocument), default);
        Assert.Equal((false, ExtractionMethod.Unsupported), (other.Success, other.Method));
    }

    [Fact]
    public async Task OcrReadsImagesAndScannedPdfsAndRemovesThePageImages()
    {
        var source = WritePdf(Path.Combine(_temp.Root, "text.pdf"), "Invoice Northwind Energy");
        // Renders a text PDF once to get a PNG of real printed text, then deletes the rendered
        // page so only the in-memory copy remains.
        var page = (await _renderer.RenderAsync(Ref(source, DocumentFileType.Pdf), default)).Pages.Single();
        var png = File.ReadAllBytes(page.ImagePath);
        File.Delete(page.ImagePath);
        var recording = new RecordingRenderer(_renderer);
        var extractor = new CompositeDocumentTextExtractor(new NativeDocumentTextExtractor(), _ocr, recording);

        var pngPath = Path.Combine(_temp.Root, "scan.png");
        File.WriteAllBytes(pngPath, png);
        var image = await extractor.ExtractAsync(Ref(pngPath, DocumentFileType.Png), default);
        Assert.Equal(ExtractionMethod.Ocr, image.Method);
        Assert.Contains("Northwind", image.Text);

        // This PDF has no text layer, only the PNG, so extraction must render the page and run
        // OCR. The recorded page images must all be gone afterwards.
        var scanned = await extractor.ExtractAsync(Ref(WritePdf(Path.Combine(_temp.Root, "scan.pdf"), null, png), DocumentFileType.Pdf), default);
        Assert.Equal((true, ExtractionMethod.Ocr), (scanned.Success, scanned.Method));
        Assert.Contains("Northwind", scanned.Text);
        Assert.NotEmpty(recording.Images);
        Assert.All(recording.Images, path => Assert.False(File.Exists(path)));
    }

    [Fact]
    public async Task OcrHealthNamesTheReasonWhenTheProgramIsMissing()
    {
        Assert.True((await _ocr.GetHealthAsync(default)).IsAvailable);
        // An absolute path that does not exist makes the engine unavailable, and the detail names
        // that path.
        var missing = await new TesseractCommandLineOcrEngine(new TesseractOcrOptions("/nonexistent/tesseract", "eng")).GetHealthAsync(default);
        Assert.False(missing.IsAvailable);
        Assert.Contains("/nonexistent/tesseract", missing.Detail);
    }
}
