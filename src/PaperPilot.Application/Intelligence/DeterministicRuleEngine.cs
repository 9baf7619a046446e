/*
 * Picks at most one user rule for an analysis draft and merges that rule's suggested category and
 * filename template into the draft. ApplyAsync loads the enabled rules from the store and tests
 * them in order with the Matches overloads. On a match it records the hit in the store and returns
 * the adjusted draft with the match. When nothing matches, the unchanged draft comes back paired
 * with a fixed fallback rule.
 */
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Rules;

namespace PaperPilot.Application.Intelligence;

/// <summary>
/// Applies the first enabled rule, by priority then age, whose set conditions all hold; without
/// one, a built-in rule that leaves the document for review.
/// </summary>
public sealed class DeterministicRuleEngine(IRuleStore ruleStore) : IDocumentRuleEngine
{
    /// <summary>
    /// The fallback rule has an empty id, the largest priority, and conditions and actions that are
    /// all null, so it changes nothing.
    /// </summary>
    private static readonly UserRule BuiltInRule = new(
        Guid.Empty, "Built-in review", int.MaxValue, true,
        new RuleCondition(null, null, RuleStringMatchKind.Equals, null, RuleStringMatchKind.Equals),
        new RuleAction(null, null, false), false, DateTimeOffset.MinValue, DateTimeOffset.MinValue, null, 0);

    public async Task<RuleApplication> ApplyAsync(DocumentAnalysisDraft draft, CancellationToken cancellationToken)
    {
        var rules = await ruleStore.ListEnabledAsync(cancellationToken).ConfigureAwait(false);
        // A lower Priority number wins; among equal priorities, the rule created earlier wins. A
        // rule whose conditions are all null matches every draft.
        var rule = rules.OrderBy(candidate => candidate.Priority).ThenBy(candidate => candidate.CreatedAt).FirstOrDefault(candidate => Matches(candidate.Conditions, draft));
        if (rule is null)
            return new RuleApplication(draft, new RuleMatch(BuiltInRule, ["No user rule matched."]));

        // Only a real user match is recorded; the fallback never updates the store.
        await ruleStore.MarkMatchedAsync(rule.Id, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        string[] reasons = [$"Rule '{rule.Name}' matched."];
        var applied = draft with
        {
            SuggestedCategory = rule.Actions.SuggestedCategory ?? draft.SuggestedCategory,
            FilenameTemplate = rule.Actions.FilenameTemplate ?? draft.FilenameTemplate,
            Reasons = [.. draft.Reasons, .. reasons],
        };
        return new RuleApplication(applied, new RuleMatch(rule, reasons));
    }

    private static bool Matches(RuleCondition condition, DocumentAnalysisDraft draft) =>
        (condition.DocumentClass is null || condition.DocumentClass == draft.DocumentClass)
        && Matches(condition.Organization, condition.OrganizationMatch, draft.Fields.Organization)
        && Matches(condition.ServiceAddress, condition.ServiceAddressMatch, draft.Fields.ServiceAddress);

    /// <summary>
    /// An unset condition always passes. A set condition fails when the draft field is null. Every
    /// kind other than Contains compares the whole string, ignoring case.
    /// </summary>
    private static bool Matches(string? expected, RuleStringMatchKind kind, string? actual) =>
        expected is null
        || (actual is not null && (kind == RuleStringMatchKind.Contains
            ? actual.Contains(expected, StringComparison.OrdinalIgnoreCase)
            : actual.Equals(expected, StringComparison.OrdinalIgnoreCase)));
}
