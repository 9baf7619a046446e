/*
 * Lets a policy decide from the draft, its confidence and the matched rule whether a document may
 * be processed automatically, giving a reason either way.
 */
using PaperPilot.Core.Documents;
using PaperPilot.Core.Rules;

namespace PaperPilot.Core.Abstractions;

public sealed record AutomaticProcessingDecision(bool Allow, string Reason);

public interface IAutomaticProcessingPolicy
{
    Task<AutomaticProcessingDecision> EvaluateAsync(
        DocumentAnalysisDraft draft,
        ApplicationConfidence confidence,
        RuleMatch ruleMatch,
        CancellationToken cancellationToken);
}
