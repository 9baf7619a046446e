/*
 * Immutable records carry the results and settings of safety checks: undo outcomes, approved root
 * folders, path validation, name-collision resolution and file stability polling. The static
 * factories keep each success flag matched with the fields it fills.
 */
using PaperPilot.Core.Files;

namespace PaperPilot.Core.Safety;

public sealed record UndoResult(
    bool Success,
    FileActionRecord? Action,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// A success holds the action and leaves both error fields null, while a failure holds a code
    /// and message with a null action.
    /// </summary>
    public static UndoResult Succeeded(FileActionRecord action)
        => new(true, action, null, null);

    public static UndoResult Failed(string code, string message)
        => new(false, null, code, message);
}

public sealed record ApprovedRoot(
    Guid Id,
    LocalPath Path,
    string DisplayName,
    bool AllowNetworkPaths = false);

public sealed record PathValidationResult(
    bool IsValid,
    PathValidationFailure Failure,
    string Message)
{
    /// <summary>
    /// A valid result always pairs true with PathValidationFailure.None.
    /// </summary>
    public static PathValidationResult Valid()
        => new(true, PathValidationFailure.None, "Path is valid.");

    public static PathValidationResult Invalid(PathValidationFailure failure, string message)
        => new(false, failure, message);
}

public sealed record CollisionResult(
    LocalPath Path,
    bool HadCollision,
    IReadOnlyList<string> TriedPaths);

public sealed record FileStabilityPolicy(
    TimeSpan StableDuration,
    TimeSpan SampleInterval,
    TimeSpan Timeout)
{
    /// <summary>
    /// Four 250 ms sample intervals fit in the one-second stable window, and the 30-second timeout
    /// is far longer than that window.
    /// </summary>
    public static FileStabilityPolicy Default { get; } = new(
        StableDuration: TimeSpan.FromSeconds(1),
        SampleInterval: TimeSpan.FromMilliseconds(250),
        Timeout: TimeSpan.FromSeconds(30));
}

public sealed record FileStabilityResult(
    bool IsStable,
    string Reason,
    long? Length,
    DateTimeOffset? LastWriteTime);
