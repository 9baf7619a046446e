/*
 * Read-side queries over the document tables: the review queue, text search, exact-duplicate
 * lookup, and wiping the local index. The queue and search use LEFT JOINs, so documents without
 * analysis or text rows still appear, with nulls in those fields. Every query goes through
 * SqliteConnectionFactory, which binds the values as @p0, @p1 and so on in argument order.
 */
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using static PaperPilot.Infrastructure.Database.SqliteConnectionFactory;

namespace PaperPilot.Infrastructure.Database;

/// <summary>
/// Documents awaiting review with their analysis, oldest first.
/// </summary>
public sealed class SqliteReviewQueueReader(SqliteConnectionFactory factory) : IReviewQueueReader
{
    public Task<IReadOnlyList<ReviewQueueItem>> ListAwaitingReviewAsync(CancellationToken cancellationToken) =>
        factory.QueryAsync(
            "SELECT d.id, d.current_path, d.status, d.sensitive, a.analysis_json FROM documents d LEFT JOIN document_analyses a ON a.document_id = d.id WHERE d.status = @p0 ORDER BY d.detected_at, d.rowid",
            r =>
            {
                var path = r.GetString(1);
                // A document awaiting review may have no analysis row. In that case every field of
                // the item that comes from the analysis is null.
                var analysis = r.IsDBNull(4) ? null : FromJson<DocumentAnalysisRecord>(r, 4);
                var fields = analysis?.Draft.Fields;
                return new ReviewQueueItem(
                    Guid.Parse(r.GetString(0)), path, Path.GetFileName(path), Enum.Parse<DocumentStatus>(r.GetString(2)),
                    analysis?.Draft.DocumentClass, fields?.Organization, fields?.DocumentDate, fields?.ReferenceNumber, fields?.Total, fields?.Currency,
                    analysis?.Draft.SuggestedCategory, analysis?.SuggestedFilename, analysis?.SuggestedDestinationPath, analysis?.ApplicationConfidence,
                    r.GetBoolean(3));
            },
            cancellationToken, DocumentStatus.AwaitingReview);
}

/// <summary>
/// Case-insensitive search of the normalized text, the current path and the organization; % and _
/// in the query are taken literally. The snippet shows about 60 characters either side of the
/// first hit in the full text.
/// </summary>
public sealed class SqliteSearchIndexReader(SqliteConnectionFactory factory) : ISearchIndexReader
{
    private const int SnippetRadius = 60;

    public async Task<IReadOnlyList<SearchResultItem>> SearchAsync(string query, int limit, CancellationToken cancellationToken)
    {
        // A blank query returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(query))
            return [];

        var term = query.Trim();
        // The backslash is escaped first so the escapes added for % and _ are not doubled. The
        // term is then wrapped in % for a contains match; for example, 50%_off becomes
        // %50\%\_off%.
        var pattern = "%" + term.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        // SQLite's LIKE ignores case only for ASCII letters. Results are newest first, capped at
        // limit.
        return await factory.QueryAsync(
            """
            SELECT d.id, d.current_path, a.document_class, a.organization, a.document_date, t.full_text
            FROM documents d LEFT JOIN document_texts t ON t.document_id = d.id LEFT JOIN document_analyses a ON a.document_id = d.id
            WHERE t.normalized_text LIKE @p0 ESCAPE '\' OR d.current_path LIKE @p0 ESCAPE '\' OR a.organization LIKE @p0 ESCAPE '\'
            ORDER BY d.detected_at DESC, d.rowid DESC LIMIT @p1
            """,
            r =>
            {
                var path = r.GetString(1);
                return new SearchResultItem(
                    Guid.Parse(r.GetString(0)), path, Path.GetFileName(path),
                    Text(r, 2) is { } documentClass ? Enum.Parse<DocumentClass>(documentClass) : null,
                    Text(r, 3), Text(r, 4), Snippet(Text(r, 5), term));
            },
            cancellationToken, pattern, limit).ConfigureAwait(false);
    }

    /// <summary>
    /// The snippet is cut from full_text, while the match may have come from normalized_text, the
    /// path or the organization. The term may therefore not be found here, and then the snippet is
    /// null.
    /// </summary>
    private static string? Snippet(string? text, string term)
    {
        var hit = text?.IndexOf(term, StringComparison.OrdinalIgnoreCase) ?? -1;
        if (hit < 0)
            return null;

        // Example: a hit at 100 for a 5-letter term in a 300-character text gives start 40 and end
        // 165, a 125-character slice. Near either end of the text, the window is clipped.
        var start = Math.Max(0, hit - SnippetRadius);
        var end = Math.Min(text!.Length, hit + term.Length + SnippetRadius);
        // Line breaks become spaces so the snippet stays on one line.
        return text[start..end].ReplaceLineEndings(" ");
    }
}

/// <summary>
/// Another document with the same content hash counts, unless it failed.
/// </summary>
public sealed class ExactDuplicateDetector(SqliteConnectionFactory factory) : IDuplicateDetector
{
    public async Task<DuplicateCheckResult> CheckExactDuplicateAsync(FileHash hash, Guid? excludingDocumentId, CancellationToken cancellationToken)
    {
        // A null excluding id makes "@p1 IS NULL" true, so every document qualifies. Rows with
        // status Failed never count, and the oldest match by detection time is returned.
        var match = (await factory.QueryAsync(
            "SELECT id, current_path FROM documents WHERE content_hash = @p0 AND (@p1 IS NULL OR id <> @p1) AND status <> @p2 ORDER BY detected_at LIMIT 1",
            r => (Id: Guid.Parse(r.GetString(0)), Path: r.GetString(1)),
            cancellationToken, hash.Value, excludingDocumentId, DocumentStatus.Failed).ConfigureAwait(false)).FirstOrDefault();
        // With no row, FirstOrDefault gives the default tuple, whose Path is null; that is how a
        // miss is detected.
        return match.Path is null ? new DuplicateCheckResult(false, null, null) : new DuplicateCheckResult(true, match.Id, match.Path);
    }
}

/// <summary>
/// Removes texts, analyses, jobs and documents in one transaction, then compacts the file.
/// Settings, rules, roots, folders, file actions and the audit log stay.
/// </summary>
public sealed class SqliteLocalIndexMaintenanceService(SqliteConnectionFactory factory, IAuditLog auditLog) : ILocalIndexMaintenanceService
{
    /// <summary>
    /// Texts and analyses are deleted before documents, all in one transaction so they commit
    /// together. VACUUM runs only after the commit, because SQLite refuses VACUUM inside a
    /// transaction.
    /// </summary>
    public async Task DeleteLocalIndexAsync(CancellationToken cancellationToken)
    {
        await using (var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false))
        {
            await using (var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await Command(connection, "DELETE FROM document_texts; DELETE FROM document_analyses; DELETE FROM processing_jobs; DELETE FROM documents;")
                    .ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            await Command(connection, "VACUUM").ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The audit event is written afterward on its own connection. audit_events is not among
        // the deleted tables, so the event survives.
        await auditLog.RecordAsync(
            AuditEvent.Create("LocalIndexDeleted", AuditSeverity.Warning, "The local document index was deleted."),
            cancellationToken).ConfigureAwait(false);
    }
}
