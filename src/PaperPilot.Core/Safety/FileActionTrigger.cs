/*
 * Causes of a file action: user approval, an explicit rule or an undo; UserApproval is the
 * default.
 */
namespace PaperPilot.Core.Safety;

public enum FileActionTrigger
{
    UserApproval,
    ExplicitRule,
    Undo,
}
