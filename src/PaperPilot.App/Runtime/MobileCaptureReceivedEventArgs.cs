/*
 * Immutable record with value equality describing one received mobile capture; DocumentId is
 * nullable.
 */
namespace PaperPilot.App.Runtime;

public sealed record MobileCaptureReceivedEventArgs(
    string OriginalFileName,
    string SavedPath,
    Guid JobId,
    Guid? DocumentId,
    string Status,
    DateTimeOffset ReceivedAt);
