using PaperPilot.Core.Files;

namespace PaperPilot.Application.Processing;

public sealed record DocumentDetection(LocalPath Path, DateTimeOffset DetectedAt);

public sealed record ProcessingJob(Guid Id, LocalPath Path, DateTimeOffset DetectedAt, ProcessingJobState State, int Attempts);

public enum ProcessingJobState
{
    Detected,
    Processing,
    AwaitingReview,
    Organized,
    Duplicate,
    Ignored,
    Failed,
}

public interface IProcessingQueue
{
    Task<Guid> EnqueueAsync(DocumentDetection detection, CancellationToken cancellationToken);

    /// <summary>
    /// Leases the oldest job that is Detected, or Processing with an expired lease; it becomes
    /// Processing and its attempts rise by one. Returns null when no job is ready.
    /// </summary>
    Task<ProcessingJob?> LeaseNextAsync(string workerId, TimeSpan leaseDuration, CancellationToken cancellationToken);

    Task CompleteAsync(Guid jobId, ProcessingJobState finalState, Guid? documentId, string? error, CancellationToken cancellationToken);
}

/// <summary>
/// Detected leads to Processing; Processing may be leased again or end in one of the final states.
/// </summary>
public sealed class ProcessingStateMachine
{
    public bool CanTransition(ProcessingJobState from, ProcessingJobState to) => from switch
    {
        ProcessingJobState.Detected => to == ProcessingJobState.Processing,
        ProcessingJobState.Processing => to != ProcessingJobState.Detected,
        _ => false,
    };

    public void EnsureCanTransition(ProcessingJobState from, ProcessingJobState to)
    {
        if (!CanTransition(from, to))
            throw new InvalidOperationException($"A processing job cannot move from {from} to {to}.");
    }
}
