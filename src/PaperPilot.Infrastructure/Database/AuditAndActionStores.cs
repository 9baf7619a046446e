/*
 * SQLite persistence for file actions and audit events. A file action is kept as JSON beside its
 * id, document and time columns. Reads deserialize that JSON, and any change rewrites the whole
 * row. Audit events are written column by column and read back newest first.
 */
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Safety;
using static PaperPilot.Infrastructure.Database.SqliteConnectionFactory;

namespace PaperPilot.Infrastructure.Database;

public sealed class SqliteFileActionStore(SqliteConnectionFactory factory) : IFileActionStore
{
    /// <summary>
    /// A shared prefix; each caller appends its own WHERE clause.
    /// </summary>
    private const string Select = "SELECT action_json FROM file_actions WHERE ";

    /// <summary>
    /// INSERT OR REPLACE means saving the same action id again overwrites the earlier row, which is
    /// how MarkUndoneAsync records its change.
    /// </summary>
    public Task SaveAsync(FileActionRecord action, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("INSERT OR REPLACE INTO file_actions VALUES (@p0, @p1, @p2, @p3)", cancellationToken, action.Id, action.DocumentId, action.PerformedAt, ToJson(action));

    public Task<FileActionRecord?> GetAsync(Guid actionId, CancellationToken cancellationToken) =>
        FirstAsync(Select + "id = @p0", actionId, cancellationToken);

    /// <summary>
    /// The rowid sort breaks ties when two actions have the same stored timestamp text, so the
    /// later insert wins.
    /// </summary>
    public Task<FileActionRecord?> GetLatestForDocumentAsync(Guid documentId, CancellationToken cancellationToken) =>
        FirstAsync(Select + "document_id = @p0 ORDER BY performed_at DESC, rowid DESC LIMIT 1", documentId, cancellationToken);

    /// <summary>
    /// Loads the record, clears UndoAvailable, sets UndoneAt and saves it back. An unknown id
    /// throws KeyNotFoundException.
    /// </summary>
    public async Task MarkUndoneAsync(Guid actionId, DateTimeOffset undoneAt, CancellationToken cancellationToken)
    {
        var action = await GetAsync(actionId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"File action {actionId} was not found.");
        await SaveAsync(action with { UndoAvailable = false, UndoneAt = undoneAt }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the first row, or null when none matched.
    /// </summary>
    private async Task<FileActionRecord?> FirstAsync(string sql, Guid id, CancellationToken cancellationToken) =>
        (await factory.QueryAsync(sql, r => FromJson<FileActionRecord>(r, 0), cancellationToken, id).ConfigureAwait(false)).FirstOrDefault();
}

public sealed class SqliteAuditLog(SqliteConnectionFactory factory) : IAuditLog
{
    public Task RecordAsync(AuditEvent auditEvent, CancellationToken cancellationToken) =>
        factory.ExecuteAsync(
            "INSERT INTO audit_events VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
            cancellationToken, auditEvent.Id, auditEvent.EventType, auditEvent.DocumentId, auditEvent.JobId,
            auditEvent.Severity, auditEvent.Message, auditEvent.DetailsJson, auditEvent.Timestamp);
}

/// <summary>
/// Lists the newest events first.
/// </summary>
public sealed class SqliteAuditEventReader(SqliteConnectionFactory factory) : IAuditEventReader
{
    /// <summary>
    /// Columns are read by position in the order of the SELECT list. Document and job ids may be
    /// NULL, but the timestamp is required.
    /// </summary>
    public Task<IReadOnlyList<AuditEvent>> ListRecentAsync(int limit, CancellationToken cancellationToken) =>
        factory.QueryAsync(
            "SELECT id, event_type, document_id, job_id, severity, message, details_json, timestamp FROM audit_events ORDER BY timestamp DESC, rowid DESC LIMIT @p0",
            r => new AuditEvent(
                Guid.Parse(r.GetString(0)),
                r.GetString(1),
                Text(r, 2) is { } documentId ? Guid.Parse(documentId) : null,
                Text(r, 3) is { } jobId ? Guid.Parse(jobId) : null,
                Enum.Parse<AuditSeverity>(r.GetString(4)),
                r.GetString(5),
                Text(r, 6),
                Time(r, 7)!.Value),
            cancellationToken, limit);
}
