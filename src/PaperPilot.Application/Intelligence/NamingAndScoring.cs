/*
 * Turns an analysis draft into a file name, a destination inside an approved root, and a
 * confidence score. The filename generator fills a template and cleans the result with CleanName.
 * The destination suggester reuses CleanName for the folder level, so both parts follow the same
 * character rules. The scorer adds up weighted signals and returns reasons that explain the total.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Safety;

namespace PaperPilot.Application.Intelligence;

/// <summary>
/// Fills the template's tokens {date} {organization} {class} {reference} {category}; missing
/// tokens drop out, characters invalid on Windows or here are removed, and the whole name with its
/// lowercased extension is capped at the policy's length.
/// </summary>
public sealed partial class DeterministicFilenameGenerator : IDocumentFilenameGenerator
{
    private const string DefaultTemplate = "{date} {organization} {class}";

    /// <summary>
    /// Removes the characters Windows forbids in file names, plus control characters.
    /// </summary>
    [GeneratedRegex(@"[<>:""/\\|?*\x00-\x1F]")]
    private static partial Regex InvalidCharacters();

    public FilenameSuggestion Generate(DocumentAnalysisDraft analysis, string? extension, FilenamePolicy? policy = null)
    {
        var fields = analysis.Fields;
        var name = (analysis.FilenameTemplate ?? DefaultTemplate)
            .Replace("{date}", fields.DocumentDate)
            .Replace("{organization}", fields.Organization)
            .Replace("{class}", analysis.DocumentClass.ToString())
            .Replace("{reference}", fields.ReferenceNumber)
            .Replace("{category}", analysis.SuggestedCategory);
        // The extension is written lowercase with exactly one leading dot, so "PDF" and ".PDF"
        // both become ".pdf".
        var suffix = string.IsNullOrWhiteSpace(extension) ? "" : "." + extension.TrimStart('.').ToLowerInvariant();
        name = CleanName(name);
        var maxLength = (policy ?? FilenamePolicy.Default).MaxLength;
        // With a cap of 20 and ".pdf", a 30-character name is cut to 16 characters before the
        // suffix. The cut keeps at least one character even when the suffix alone reaches the cap.
        var truncated = name.Length + suffix.Length > maxLength;
        if (truncated)
            name = name[..Math.Max(1, maxLength - suffix.Length)].TrimEnd(' ', '.');
        return new FilenameSuggestion(name + suffix, truncated);
    }

    internal static string CleanName(string name)
    {
        name = InvalidCharacters().Replace(name, "");
        // A second pass removes whatever the current platform also forbids in file names.
        name = string.Concat(name.Where(ch => Array.IndexOf(Path.GetInvalidFileNameChars(), ch) < 0));
        // Collapses whitespace and strips trailing dots, so "  Org:  Invoice. " becomes "Org
        // Invoice". An empty result becomes "Document".
        name = Regex.Replace(name, @"\s+", " ").Trim().TrimEnd('.').Trim();
        return name.Length == 0 ? "Document" : name;
    }
}

/// <summary>
/// Suggests root/category-or-class/file name.
/// </summary>
public sealed class ApprovedRootDestinationSuggester : IDestinationSuggester
{
    public DestinationSuggestion Suggest(DocumentAnalysisDraft analysis, ApprovedRoot approvedRoot, string finalFileName)
    {
        // A blank category falls back to the class name; either one is cleaned like a file name
        // because it becomes a folder.
        var folder = DeterministicFilenameGenerator.CleanName(
            string.IsNullOrWhiteSpace(analysis.SuggestedCategory) ? analysis.DocumentClass.ToString() : analysis.SuggestedCategory);
        return new DestinationSuggestion(LocalPath.From(Path.Combine(approvedRoot.Path.FullPath, folder, finalFileName)), approvedRoot.Id);
    }
}

/// <summary>
/// Half from the classification, a tenth for each of date, organization, total and reference,
/// 0.15 for a user rule; OCR quality, when known, scales the sum. Clamped to 0..1.
/// </summary>
public sealed class ApplicationConfidenceScorer : IConfidenceScorer
{
    public ApplicationConfidence Score(ConfidenceInputs inputs)
    {
        var fields = inputs.Fields;
        // Counts how many of the four key fields are set: date, organization, total and reference.
        var found = new object?[] { fields.DocumentDate, fields.Organization, fields.Total, fields.ReferenceNumber }.Count(value => value is not null);
        // With classification 0.8, three fields and a matching rule, the score is 0.4 + 0.3 + 0.15
        // = 0.85. Everything at its maximum gives 1.05, which the final clamp reduces to 1.
        var value = 0.5 * inputs.ClassificationConfidence + 0.1 * found + (inputs.UserRuleMatched ? 0.15 : 0);
        var reasons = new List<string>
        {
            $"Classification confidence {inputs.ClassificationConfidence.ToString("0.00", CultureInfo.InvariantCulture)}.",
            $"{found} of 4 key fields found.",
            inputs.UserRuleMatched ? "A user rule matched." : "No user rule matched.",
        };
        if (inputs.OcrQuality is { } quality)
        {
            // OCR quality is clamped to 0..1 before it scales the sum, so quality 0.5 turns 0.85
            // into 0.425.
            value *= Math.Clamp(quality, 0, 1);
            reasons.Add($"OCR quality {quality.ToString("0.00", CultureInfo.InvariantCulture)}.");
        }

        return new ApplicationConfidence(Math.Clamp(value, 0, 1), reasons);
    }
}
