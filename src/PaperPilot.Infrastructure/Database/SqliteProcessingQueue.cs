using PaperPilot.Application.Processing;
using PaperPilot.Core.Files;
using static PaperPilot.Infrastructure.Database.SqliteConnectionFactory;

namespace PaperPilot.Infrastructure.Database;

/// <summary>
/// Leasing reads and updates in one transaction, so two workers never take the same job; every
/// state change goes through the state machine.
/// </summary>
public sealed class SqliteProcessingQueue(SqliteConnectionFactory factory, ProcessingStateMachine stateMachine) : IProcessingQueue
{
    public async Task<Guid> EnqueueAsync(DocumentDetection detection, CancellationToken cancellationToken)
    {
        var id = Guid.NewGuid();
        await factory.ExecuteAsync(
            "INSERT INTO processing_jobs (id, path, detected_at, state, attempts) VALUES (@p0, @p1, @p2, @p3, 0)",
            cancellationToken, id, detection.Path, detection.DetectedAt, ProcessingJobState.Detected).ConfigureAwait(false);
        return id;
    }

    public async Task<ProcessingJob?> LeaseNextAsync(string workerId, TimeSpan leaseDuration, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var job = (await ReadAllAsync(
            Command(connection,
                "SELECT id, path, detected_at, state, attempts FROM processing_jobs WHERE state = @p0 OR (state = @p1 AND lease_expires_at < @p2) ORDER BY detected_at, rowid LIMIT 1",
                ProcessingJobState.Detected, ProcessingJobState.Processing, now),
            r => new ProcessingJob(Guid.Parse(r.GetString(0)), new LocalPath(r.GetString(1)), Time(r, 2)!.Value, Enum.Parse<ProcessingJobState>(r.GetString(3)), r.GetInt32(4)),
            cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        if (job is null)
            return null;

        stateMachine.EnsureCanTransition(job.State, ProcessingJobState.Processing);
        await Command(connection,
            "UPDATE processing_jobs SET state = @p1, attempts = attempts + 1, lease_owner = @p2, lease_expires_at = @p3 WHERE id = @p0",
            job.Id, ProcessingJobState.Processing, workerId, now + leaseDuration).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return job with { State = ProcessingJobState.Processing, Attempts = job.Attempts + 1 };
    }

    public async Task CompleteAsync(Guid jobId, ProcessingJobState finalState, Guid? documentId, string? error, CancellationToken cancellationToken)
    {
        var state = (await factory.QueryAsync("SELECT state FROM processing_jobs WHERE id = @p0", r => Enum.Parse<ProcessingJobState>(r.GetString(0)), cancellationToken, jobId).ConfigureAwait(false))
            .Cast<ProcessingJobState?>().FirstOrDefault() ?? throw new KeyNotFoundException($"Processing job {jobId} was not found.");
        stateMachine.EnsureCanTransition(state, finalState);
        await factory.ExecuteAsync(
            "UPDATE processing_jobs SET state = @p1, document_id = @p2, error = @p3, lease_owner = NULL, lease_expires_at = NULL WHERE id = @p0",
            cancellationToken, jobId, finalState, documentId, error).ConfigureAwait(false);
    }
}
