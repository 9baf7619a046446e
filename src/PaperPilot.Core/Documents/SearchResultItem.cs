namespace PaperPilot.Core.Documents;

/// <summary>
/// Represents one document search result.
/// </summary>
public sealed record SearchResultItem(
    Guid DocumentId,
    string CurrentPath,
    string CurrentFilename,
    DocumentClass? DocumentClass,
    string? Organization,
    string? DocumentDate,
    string? Snippet);
