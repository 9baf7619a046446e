/*
 * States a document can be in; Detected is 0, the default value.
 */
namespace PaperPilot.Core.Documents;

public enum DocumentStatus
{
    Detected,
    AwaitingReview,
    Organized,
    Ignored,
    Failed,
}
