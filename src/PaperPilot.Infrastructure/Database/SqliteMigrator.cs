namespace PaperPilot.Infrastructure.Database;

/// <summary>
/// The schema version lives in PRAGMA user_version; version 1 creates every table in one
/// transaction, so a second run finds the version set and does nothing.
/// </summary>
public sealed class SqliteMigrator(SqliteConnectionFactory factory)
{
    private const string SchemaV1 = """
        CREATE TABLE documents (id TEXT PRIMARY KEY, original_path TEXT NOT NULL, current_path TEXT NOT NULL, metadata_json TEXT NOT NULL,
            content_hash TEXT, file_type TEXT NOT NULL, mime_type TEXT, status TEXT NOT NULL, sensitive INTEGER NOT NULL, detected_at TEXT NOT NULL);
        CREATE INDEX ix_documents_current_path ON documents (current_path);
        CREATE INDEX ix_documents_content_hash ON documents (content_hash);
        CREATE TABLE document_texts (document_id TEXT PRIMARY KEY, extraction_method TEXT NOT NULL, language TEXT, full_text TEXT NOT NULL,
            normalized_text TEXT NOT NULL, ocr_quality REAL, extracted_at TEXT NOT NULL);
        CREATE TABLE document_analyses (document_id TEXT PRIMARY KEY, document_class TEXT NOT NULL, organization TEXT, document_date TEXT,
            analysis_json TEXT NOT NULL, analyzed_at TEXT NOT NULL);
        CREATE TABLE processing_jobs (id TEXT PRIMARY KEY, path TEXT NOT NULL, detected_at TEXT NOT NULL, state TEXT NOT NULL, attempts INTEGER NOT NULL,
            lease_owner TEXT, lease_expires_at TEXT, document_id TEXT, error TEXT);
        CREATE TABLE file_actions (id TEXT PRIMARY KEY, document_id TEXT NOT NULL, performed_at TEXT NOT NULL, action_json TEXT NOT NULL);
        CREATE TABLE approved_roots (id TEXT PRIMARY KEY, path TEXT NOT NULL, display_name TEXT NOT NULL, allow_network_paths INTEGER NOT NULL);
        CREATE TABLE watched_folders (id TEXT PRIMARY KEY, path TEXT NOT NULL, recursive INTEGER NOT NULL, enabled INTEGER NOT NULL);
        CREATE TABLE user_settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE user_rules (id TEXT PRIMARY KEY, priority INTEGER NOT NULL, rule_json TEXT NOT NULL);
        CREATE TABLE audit_events (id TEXT PRIMARY KEY, event_type TEXT NOT NULL, document_id TEXT, job_id TEXT, severity TEXT NOT NULL,
            message TEXT NOT NULL, details_json TEXT, timestamp TEXT NOT NULL);
        PRAGMA user_version = 1;
        """;

    public async Task ApplyAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var version = Convert.ToInt32(await SqliteConnectionFactory.Command(connection, "PRAGMA user_version").ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        if (version >= 1)
            return;

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await SqliteConnectionFactory.Command(connection, SchemaV1).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
