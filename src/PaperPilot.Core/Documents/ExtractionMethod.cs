/*
 * Ways text can be obtained; None is 0, the default value.
 */
namespace PaperPilot.Core.Documents;

public enum ExtractionMethod
{
    None,
    PdfNativeText,
    PlainText,
    Ocr,
    Unsupported,
}
