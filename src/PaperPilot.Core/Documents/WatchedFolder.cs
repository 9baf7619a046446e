using PaperPilot.Core.Files;

namespace PaperPilot.Core.Documents;

/// <summary>
/// Represents one local folder configured for filesystem watching and ingest.
/// </summary>
public sealed record WatchedFolder(Guid Id, LocalPath Path, bool Recursive, bool Enabled);
