/*
 * SQLite stores for documents, their extracted text and their analyses. Each call opens its own
 * connection through SqliteConnectionFactory. Documents and texts are written column by column and
 * mapped back by position. An analysis is saved whole as JSON, with a few fields also copied into
 * columns for the search reader. Stored enums are parsed back by name.
 */
using Microsoft.Data.Sqlite;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using static PaperPilot.Infrastructure.Database.SqliteConnectionFactory;

namespace PaperPilot.Infrastructure.Database;

public sealed class SqliteDocumentStore(SqliteConnectionFactory factory) : IDocumentStore
{
    /// <summary>
    /// The column order here must match Map's ordinals 0 to 9.
    /// </summary>
    private const string Columns = "SELECT id, original_path, current_path, metadata_json, content_hash, file_type, mime_type, status, sensitive, detected_at FROM documents";

    public async Task<DocumentRecord> CreateDetectedAsync(LocalPath path, FileMetadata metadata, DateTimeOffset detectedAt, CancellationToken cancellationToken)
    {
        // A new document starts with the same original and current path, no hash or MIME type,
        // file type Unknown, status Detected, and not sensitive.
        var document = new DocumentRecord(Guid.NewGuid(), path, path, metadata, null, DocumentFileType.Unknown, null, DocumentStatus.Detected, false, detectedAt);
        // @p1 appears twice so original_path and current_path get the same value. The VALUES list
        // relies on the table's column order.
        await factory.ExecuteAsync(
            "INSERT INTO documents VALUES (@p0, @p1, @p1, @p2, NULL, @p3, NULL, @p4, 0, @p5)",
            cancellationToken, document.Id, path, ToJson(metadata), document.FileType, document.Status, detectedAt).ConfigureAwait(false);
        return document;
    }

    public Task UpdateHashAndTypeAsync(Guid documentId, FileHash contentHash, DocumentFileType fileType, string mimeType, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("UPDATE documents SET content_hash = @p1, file_type = @p2, mime_type = @p3 WHERE id = @p0", cancellationToken, documentId, contentHash.Value, fileType, mimeType);

    /// <summary>
    /// A null sensitiveFlag keeps the current value through COALESCE; true or false overwrites it
    /// with 1 or 0.
    /// </summary>
    public Task UpdateStatusAsync(Guid documentId, DocumentStatus status, bool? sensitiveFlag, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("UPDATE documents SET status = @p1, sensitive = COALESCE(@p2, sensitive) WHERE id = @p0", cancellationToken, documentId, status, sensitiveFlag);

    /// <summary>
    /// Only current_path changes; original_path keeps the path recorded at detection.
    /// </summary>
    public Task UpdateCurrentPathAsync(Guid documentId, LocalPath currentPath, DocumentStatus status, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("UPDATE documents SET current_path = @p1, status = @p2 WHERE id = @p0", cancellationToken, documentId, currentPath, status);

    /// <summary>
    /// Unlike the other reads in this file, a missing row throws KeyNotFoundException instead of
    /// returning null.
    /// </summary>
    public async Task<DocumentRecord> GetAsync(Guid documentId, CancellationToken cancellationToken) =>
        (await factory.QueryAsync(Columns + " WHERE id = @p0", Map, cancellationToken, documentId).ConfigureAwait(false)).FirstOrDefault()
        ?? throw new KeyNotFoundException($"Document {documentId} was not found.");

    /// <summary>
    /// Matches the stored full-path text exactly. The query has no ORDER BY, so if several rows
    /// share a path, which one is returned is unspecified.
    /// </summary>
    public async Task<DocumentRecord?> FindByCurrentPathAsync(LocalPath currentPath, CancellationToken cancellationToken) =>
        (await factory.QueryAsync(Columns + " WHERE current_path = @p0", Map, cancellationToken, currentPath).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Stored paths are wrapped as they are, without LocalPath.From normalizing them again. A NULL
    /// detected_at would throw at the final Value.
    /// </summary>
    private static DocumentRecord Map(SqliteDataReader r) => new(
        Guid.Parse(r.GetString(0)),
        new LocalPath(r.GetString(1)),
        new LocalPath(r.GetString(2)),
        FromJson<FileMetadata>(r, 3),
        Text(r, 4) is { } hash ? new FileHash(hash) : null,
        Enum.Parse<DocumentFileType>(r.GetString(5)),
        Text(r, 6),
        Enum.Parse<DocumentStatus>(r.GetString(7)),
        r.GetBoolean(8),
        Time(r, 9)!.Value);
}

public sealed class SqliteDocumentTextStore(SqliteConnectionFactory factory) : IDocumentTextStore
{
    /// <summary>
    /// The row is keyed by document.Id, not by any id inside the text record.
    /// </summary>
    public Task SaveAsync(DocumentTextRecord text, DocumentRecord document, CancellationToken cancellationToken) =>
        factory.ExecuteAsync(
            "INSERT OR REPLACE INTO document_texts VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
            cancellationToken, document.Id, text.ExtractionMethod, text.Language, text.FullText, text.NormalizedText, text.OcrQuality, text.ExtractedAt);

    /// <summary>
    /// OcrQuality stays null when its column is NULL. Full text and normalized text are required.
    /// </summary>
    public async Task<DocumentTextRecord?> GetAsync(Guid documentId, CancellationToken cancellationToken) =>
        (await factory.QueryAsync(
            "SELECT document_id, extraction_method, language, full_text, normalized_text, ocr_quality, extracted_at FROM document_texts WHERE document_id = @p0",
            r => new DocumentTextRecord(
                Guid.Parse(r.GetString(0)),
                Enum.Parse<ExtractionMethod>(r.GetString(1)),
                Text(r, 2),
                r.GetString(3),
                r.GetString(4),
                r.IsDBNull(5) ? null : r.GetDouble(5),
                Time(r, 6)!.Value),
            cancellationToken, documentId).ConfigureAwait(false)).FirstOrDefault();
}

public sealed class SqliteDocumentAnalysisStore(SqliteConnectionFactory factory) : IDocumentAnalysisStore
{
    /// <summary>
    /// Class, organization and document date are copied into their own columns so the search reader
    /// can match and show them. The full record goes in as analysis_json.
    /// </summary>
    public Task SaveAsync(DocumentAnalysisRecord analysis, CancellationToken cancellationToken) =>
        factory.ExecuteAsync(
            "INSERT OR REPLACE INTO document_analyses VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
            cancellationToken, analysis.DocumentId, analysis.Draft.DocumentClass, analysis.Draft.Fields.Organization,
            analysis.Draft.Fields.DocumentDate, ToJson(analysis), analysis.AnalyzedAt);

    /// <summary>
    /// Returns null when the document has not been analysed, which ApproveAsync treats as not
    /// reviewable.
    /// </summary>
    public async Task<DocumentAnalysisRecord?> GetAsync(Guid documentId, CancellationToken cancellationToken) =>
        (await factory.QueryAsync(
            "SELECT analysis_json FROM document_analyses WHERE document_id = @p0",
            r => FromJson<DocumentAnalysisRecord>(r, 0), cancellationToken, documentId).ConfigureAwait(false)).FirstOrDefault();
}
