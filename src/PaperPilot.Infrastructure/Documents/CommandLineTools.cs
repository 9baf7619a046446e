using System.ComponentModel;
using System.Diagnostics;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;

namespace PaperPilot.Infrastructure.Documents;

internal static class CommandLine
{
    /// <summary>
    /// Runs a program to its end; throws Win32Exception when the program cannot be started.
    /// </summary>
    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string executable, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return (process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
    }
}

public sealed record TesseractOcrOptions(string ExecutablePath, string Language);

/// <summary>
/// Runs the tesseract program: `tesseract image stdout -l language`.
/// </summary>
public sealed class TesseractCommandLineOcrEngine(TesseractOcrOptions options) : IOcrEngine
{
    public async Task<ExtractionResult> RecognizeAsync(OcrRequest request, CancellationToken cancellationToken)
    {
        var language = string.IsNullOrWhiteSpace(request.Language) ? options.Language : request.Language;
        try
        {
            var (exitCode, output, error) = await CommandLine.RunAsync(options.ExecutablePath, [request.ImagePath, "stdout", "-l", language], cancellationToken).ConfigureAwait(false);
            return exitCode == 0
                ? ExtractionResult.Succeeded(ExtractionMethod.Ocr, output, language)
                : ExtractionResult.Failed(ExtractionMethod.Ocr, "ocr_failed", error.Trim());
        }
        catch (Win32Exception ex)
        {
            return ExtractionResult.Failed(ExtractionMethod.Ocr, "ocr_unavailable", ex.Message);
        }
    }

    public async Task<OcrHealth> GetHealthAsync(CancellationToken cancellationToken)
    {
        try
        {
            var (exitCode, output, error) = await CommandLine.RunAsync(options.ExecutablePath, ["--version"], cancellationToken).ConfigureAwait(false);
            var version = (output + error).Split('\n')[0].Trim();
            return exitCode == 0
                ? new OcrHealth(true, "Tesseract", "Available", version)
                : new OcrHealth(false, "Tesseract", "Unavailable", version);
        }
        catch (Win32Exception ex)
        {
            return new OcrHealth(false, "Tesseract", "Unavailable", $"{options.ExecutablePath} could not be started: {ex.Message}");
        }
    }
}

public sealed record PopplerPdfRendererOptions(string ExecutablePath, int Dpi, string ImageFormat);

/// <summary>
/// Runs pdftoppm into a new temp folder; page numbers come from the names it writes.
/// </summary>
public sealed class PopplerCommandLinePdfPageRenderer(PopplerPdfRendererOptions options) : IPdfPageImageRenderer
{
    public async Task<PdfPageRenderResult> RenderAsync(DocumentRef document, CancellationToken cancellationToken)
    {
        var folder = Directory.CreateTempSubdirectory("paperpilot-pages-").FullName;
        try
        {
            var (exitCode, _, error) = await CommandLine.RunAsync(
                options.ExecutablePath,
                ["-r", options.Dpi.ToString(), "-" + options.ImageFormat, document.Path.FullPath, Path.Combine(folder, "page")],
                cancellationToken).ConfigureAwait(false);
            var pages = Directory.GetFiles(folder)
                .Select(path => new RenderedPdfPage(int.Parse(Path.GetFileNameWithoutExtension(path).Split('-')[^1]), path))
                .OrderBy(page => page.PageNumber)
                .ToArray();
            if (exitCode == 0 && pages.Length > 0)
                return PdfPageRenderResult.Succeeded(pages);

            Directory.Delete(folder, true);
            return PdfPageRenderResult.Failed("render_failed", error.Trim());
        }
        catch (Win32Exception ex)
        {
            Directory.Delete(folder, true);
            return PdfPageRenderResult.Failed("renderer_unavailable", ex.Message);
        }
    }
}
