namespace PaperPilot.Core.Files;

/// <summary>
/// A full local path; From rejects blank input and makes the path absolute.
/// </summary>
public sealed record LocalPath(string FullPath)
{
    public static LocalPath From(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return new LocalPath(Path.GetFullPath(path));
    }

    public override string ToString() => FullPath;
}

public sealed record FileMetadata(string FileName, string Extension, long Length, DateTimeOffset LastWriteTime);

public sealed record FilenameSuggestion(string FileName, bool Truncated);

public sealed record DestinationSuggestion(LocalPath DestinationPath, Guid ApprovedRootId);
