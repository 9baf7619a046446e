/*
 * Outcome of a file action, carrying either the action's record or an error code and message.
 */
namespace PaperPilot.Core.Safety;

public sealed record FileActionResult(
    bool Success,
    FileActionRecord? Action,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>
    /// Both error fields stay null.
    /// </summary>
    public static FileActionResult Succeeded(FileActionRecord action) => new(true, action, null, null);
    /// <summary>
    /// Action stays null.
    /// </summary>
    public static FileActionResult Failed(string code, string message) => new(false, null, code, message);
}
