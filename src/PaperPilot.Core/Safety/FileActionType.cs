/*
 * Kinds of file action, move or rename; Move is 0 and so the default.
 */
namespace PaperPilot.Core.Safety;

public enum FileActionType
{
    Move,
    Rename,
}
