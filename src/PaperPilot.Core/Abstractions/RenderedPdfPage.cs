/*
 * Links one rendered PDF page number to the image file it was written to.
 */
namespace PaperPilot.Core.Abstractions;

public sealed record RenderedPdfPage(int PageNumber, string ImagePath);
