using System.Globalization;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Rules;

namespace PaperPilot.Application.Processing;

/// <summary>
/// Allows automatic filing only in automatic mode, for an edition that has it, through a user rule
/// that permits it, for a document that is not sensitive and scores at least 0.85.
/// </summary>
public sealed class LocalAutomaticProcessingPolicy(IEditionService editionService, IUserSettingStore settingStore) : IAutomaticProcessingPolicy
{
    private const double MinimumConfidence = 0.85;

    public async Task<AutomaticProcessingDecision> EvaluateAsync(DocumentAnalysisDraft draft, ApplicationConfidence confidence, RuleMatch ruleMatch, CancellationToken cancellationToken)
    {
        if (!string.Equals(await settingStore.GetAsync("processing.mode", cancellationToken).ConfigureAwait(false), "automatic", StringComparison.OrdinalIgnoreCase))
            return new AutomaticProcessingDecision(false, "Processing mode is not automatic.");
        if (!(await editionService.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false)).AutomaticProcessing)
            return new AutomaticProcessingDecision(false, "Automatic processing requires Pro or Business edition.");
        if (!ruleMatch.Rule.CreatedByUser || !ruleMatch.Rule.Actions.EligibleForAutomaticAction)
            return new AutomaticProcessingDecision(false, "No user rule allows automatic filing of this document.");
        if (draft.SensitiveFlag)
            return new AutomaticProcessingDecision(false, "Sensitive documents always go to review.");
        if (confidence.Value < MinimumConfidence)
            return new AutomaticProcessingDecision(false, $"Confidence {confidence.Value.ToString("0.00", CultureInfo.InvariantCulture)} is below {MinimumConfidence.ToString("0.00", CultureInfo.InvariantCulture)}.");
        return new AutomaticProcessingDecision(true, $"Rule '{ruleMatch.Rule.Name}' allows automatic filing.");
    }
}
