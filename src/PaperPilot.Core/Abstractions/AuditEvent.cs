/*
 * Audit event records carry a severity, optional document and job links and optional JSON details,
 * and writing and reading the log are split into two interfaces.
 */
namespace PaperPilot.Core.Abstractions;

public enum AuditSeverity
{
    Debug,
    Information,
    Warning,
    Error
}

public sealed record AuditEvent(
    Guid Id,
    string EventType,
    Guid? DocumentId,
    Guid? JobId,
    AuditSeverity Severity,
    string Message,
    string? DetailsJson,
    DateTimeOffset Timestamp)
{
    /// <summary>
    /// Assigns a fresh Guid and the current UTC time, so callers supply only the content; the
    /// optional ids and details default to null.
    /// </summary>
    public static AuditEvent Create(
        string eventType,
        AuditSeverity severity,
        string message,
        Guid? documentId = null,
        Guid? jobId = null,
        string? detailsJson = null) =>
        new(Guid.NewGuid(), eventType, documentId, jobId, severity, message, detailsJson, DateTimeOffset.UtcNow);
}

public interface IAuditLog
{
    Task RecordAsync(AuditEvent auditEvent, CancellationToken cancellationToken);
}

public interface IAuditEventReader
{
    Task<IReadOnlyList<AuditEvent>> ListRecentAsync(int limit, CancellationToken cancellationToken);
}
