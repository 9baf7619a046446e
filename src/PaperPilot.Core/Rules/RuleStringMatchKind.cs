/*
 * Whether a rule string must equal or only contain the compared text; Equals is the default.
 */
namespace PaperPilot.Core.Rules;

public enum RuleStringMatchKind
{
    Equals,
    Contains,
}
