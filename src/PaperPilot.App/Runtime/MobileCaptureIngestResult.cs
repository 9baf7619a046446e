/*
 * Holds one mobile capture ingest outcome, where the document id may be absent.
 */
using PaperPilot.Application.Processing;

namespace PaperPilot.App.Runtime;

public sealed record MobileCaptureIngestResult(
    Guid JobId,
    Guid? DocumentId,
    ProcessingJobState FinalState,
    int ProcessedJobs,
    string Status);
