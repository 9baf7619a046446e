/*
 * Contracts for analysing a document: classification works on normalized text and optional file
 * metadata, while the later steps take a DocumentAnalysisDraft to score confidence, apply rules,
 * name the file and choose a destination inside an approved root, and finished records are saved
 * and loaded by document id.
 */
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;

namespace PaperPilot.Core.Abstractions;

public interface IDeterministicDocumentClassifier
{
    DocumentClassificationResult Classify(string normalizedText, FileMetadata? metadata = null);
}

public interface IConfidenceScorer
{
    ApplicationConfidence Score(ConfidenceInputs inputs);
}

public interface IDocumentRuleEngine
{
    Task<RuleApplication> ApplyAsync(DocumentAnalysisDraft draft, CancellationToken cancellationToken);
}

public interface IDocumentFilenameGenerator
{
    FilenameSuggestion Generate(DocumentAnalysisDraft analysis, string? extension, FilenamePolicy? policy = null);
}

public interface IDestinationSuggester
{
    /// <summary>
    /// Takes the final file name as input, so the name is settled before a destination is
    /// suggested.
    /// </summary>
    DestinationSuggestion Suggest(
        DocumentAnalysisDraft analysis,
        ApprovedRoot approvedRoot,
        string finalFileName);
}

public interface IDocumentAnalysisStore
{
    Task SaveAsync(DocumentAnalysisRecord analysis, CancellationToken cancellationToken);

    Task<DocumentAnalysisRecord?> GetAsync(Guid documentId, CancellationToken cancellationToken);
}
