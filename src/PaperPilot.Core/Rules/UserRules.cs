/*
 * Immutable records that hold user-defined document rules, each with a condition and an action,
 * plus results that pair a matched rule with its reasons or with a document analysis draft.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Rules;

/// <summary>
/// Organization and ServiceAddress each carry their own match kind.
/// </summary>
public sealed record RuleCondition(
    DocumentClass? DocumentClass,
    string? Organization,
    RuleStringMatchKind OrganizationMatch,
    string? ServiceAddress,
    RuleStringMatchKind ServiceAddressMatch);

public sealed record RuleAction(
    string? SuggestedCategory,
    string? FilenameTemplate,
    bool EligibleForAutomaticAction);

public sealed record UserRule(
    Guid Id,
    string Name,
    int Priority,
    bool Enabled,
    RuleCondition Conditions,
    RuleAction Actions,
    bool CreatedByUser,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? LastMatchedAt,
    int MatchCount);

/// <summary>
/// Eine passende Regel plus die menschenlesbaren Gründe.
/// </summary>
public sealed record RuleMatch(UserRule Rule, IReadOnlyList<string> Reasons);

/// <summary>
/// Pairs an analysis draft with a rule match.
/// </summary>
public sealed record RuleApplication(DocumentAnalysisDraft Draft, RuleMatch Match);
