/*
 * Contract that pulls fields out of normalized text, guided by the document class.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IFieldExtractor
{
    ExtractedDocumentFields Extract(string normalizedText, DocumentClass documentClass);
}
