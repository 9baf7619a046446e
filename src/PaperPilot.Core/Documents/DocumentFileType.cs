/*
 * File formats a document can have; Unknown is 0 and so is the default.
 */
namespace PaperPilot.Core.Documents;

public enum DocumentFileType
{
    Unknown,
    Pdf,
    Png,
    Jpeg,
    Tiff,
    PlainText,
    WordDocument,
}
