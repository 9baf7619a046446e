/*
 * Records that carry a document through detection, text extraction, classification and analysis.
 * The SQLite stores persist some of them column by column and others whole as JSON.
 * DocumentAnalysisRecord wraps the draft together with the chosen filename, root and confidence,
 * and it is what the review actions read back.
 */
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Documents;

/// <summary>
/// Lowercase hex SHA-256 of a file's content.
/// </summary>
public sealed record FileHash(string Value);

/// <summary>
/// In the SQLite store, OriginalPath is written only when the row is created, while CurrentPath
/// follows file actions and undo. ContentHash stays null until the hash and type are updated.
/// </summary>
public sealed record DocumentRecord(
    Guid Id,
    LocalPath OriginalPath,
    LocalPath CurrentPath,
    FileMetadata Metadata,
    FileHash? ContentHash,
    DocumentFileType FileType,
    string? MimeType,
    DocumentStatus Status,
    bool SensitiveFlag,
    DateTimeOffset DetectedAt);

public sealed record DocumentRef(Guid DocumentId, LocalPath Path, DocumentFileType FileType);

public sealed record ExtractionResult(
    bool Success,
    ExtractionMethod Method,
    string Text,
    string? Language,
    double? OcrQuality,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// A successful result carries no error code or message.
    /// </summary>
    public static ExtractionResult Succeeded(ExtractionMethod method, string text, string? language = null, double? ocrQuality = null) =>
        new(true, method, text, language, ocrQuality, null, null);

    /// <summary>
    /// A failed result still records the method that was tried. Its text is empty rather than null,
    /// so callers can read Text without checking for null.
    /// </summary>
    public static ExtractionResult Failed(ExtractionMethod method, string errorCode, string errorMessage) =>
        new(false, method, string.Empty, null, null, errorCode, errorMessage);
}

public sealed record DocumentClassificationResult(DocumentClass DocumentClass, double Confidence, IReadOnlyList<string> Reasons);

/// <summary>
/// Dates are kept as yyyy-MM-dd text.
/// </summary>
public sealed record ExtractedDocumentFields(
    string? Organization,
    string? DocumentDate,
    string? DueDate,
    string? ReferenceNumber,
    decimal? Total,
    string? Currency,
    string? ServiceAddress);

/// <summary>
/// When a rule is learnt from this draft, SuggestedCategory becomes the rule's action, and
/// DocumentClass plus the extracted organization become its condition.
/// </summary>
public sealed record DocumentAnalysisDraft(
    Guid DocumentId,
    DocumentClass DocumentClass,
    ExtractedDocumentFields Fields,
    string? SuggestedCategory,
    string? FilenameTemplate,
    bool SensitiveFlag,
    double ClassificationConfidence,
    IReadOnlyList<string> Reasons);

/// <summary>
/// Stored whole as JSON. ApprovedRootId may name a root that was later removed; approval then falls
/// back to the default root.
/// </summary>
public sealed record DocumentAnalysisRecord(
    Guid DocumentId,
    DocumentAnalysisDraft Draft,
    string SuggestedFilename,
    string? SuggestedDestinationPath,
    Guid? ApprovedRootId,
    double ApplicationConfidence,
    Guid? MatchedRuleId,
    DateTimeOffset AnalyzedAt);

/// <summary>
/// Value lies in 0..1.
/// </summary>
public sealed record ApplicationConfidence(double Value, IReadOnlyList<string> Reasons);

public sealed record ConfidenceInputs(
    double ClassificationConfidence,
    ExtractedDocumentFields Fields,
    bool UserRuleMatched,
    double? OcrQuality);
