/*
 * Asks OCR to read one image file for a document in a given language.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public sealed record OcrRequest(DocumentRef Document, string ImagePath, string Language);
