namespace PaperPilot.Core.Documents;

/// <summary>
/// Represents a document that should be reviewed by the user.
/// </summary>
public sealed record ReviewQueueItem(
    Guid DocumentId,
    string CurrentPath,
    string CurrentFilename,
    DocumentStatus Status,
    DocumentClass? DocumentClass,
    string? Organization,
    string? DocumentDate,
    string? ReferenceNumber,
    decimal? Total,
    string? Currency,
    string? SuggestedCategory,
    string? SuggestedFilename,
    string? SuggestedDestinationPath,
    double? ApplicationConfidence,
    bool SensitiveFlag);
