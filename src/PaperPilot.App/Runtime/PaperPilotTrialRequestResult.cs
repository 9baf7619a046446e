/*
 * Trial request outcome, built through the success and failure factories.
 */
namespace PaperPilot.App.Runtime;

public sealed record PaperPilotTrialRequestResult(
    bool Success,
    string Status,
    IReadOnlyList<string> Errors,
    string RequestId)
{
    public static PaperPilotTrialRequestResult Succeeded(string status, string requestId) =>
        new(true, status, Array.Empty<string>(), requestId);

    /// <summary>
    /// A failure repeats the status as its only error and leaves the request id empty.
    /// </summary>
    public static PaperPilotTrialRequestResult Failed(string status) =>
        new(false, status, [status], "");
}
