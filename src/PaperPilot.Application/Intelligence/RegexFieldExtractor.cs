using System.Globalization;
using System.Text.RegularExpressions;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;

namespace PaperPilot.Application.Intelligence;

/// <summary>
/// Finds dates (yyyy-MM-dd, dd.MM.yyyy, dd/MM/yyyy; the one after a due label is the due date),
/// the total with its currency in either number style, a reference number, the organization (the
/// first line with letters) and a service address.
/// </summary>
public sealed partial class RegexFieldExtractor : IFieldExtractor
{
    /// <summary>
    /// Both layouts fill the same named groups. Slash dates are always read day first.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})|(?<d>\d{2})[./](?<m>\d{2})[./](?<y>\d{4}))\b")]
    private static partial Regex DatePattern();

    [GeneratedRegex(@"\b(?:due|fällig|zahlbar bis)\b[^\n\d]{0,30}$", RegexOptions.IgnoreCase)]
    private static partial Regex DueLabel();

    /// <summary>
    /// Only the first labelled total is taken. The grouped form is tried first, so "1.234,56" is
    /// captured whole rather than as "1.234". The currency may stand before or after the number.
    /// </summary>
    [GeneratedRegex(@"\b(?:total|amount due|balance|summe|gesamt\w*)\b[^\n\d€$£]{0,20}(?<c1>€|\$|£|EUR|USD|GBP)?\s*(?<n>\d{1,3}(?:[.,]\d{3})+(?:[.,]\d{2})?|\d+(?:[.,]\d{2})?)\s*(?<c2>€|\$|£|EUR|USD|GBP)?", RegexOptions.IgnoreCase)]
    private static partial Regex TotalPattern();

    [GeneratedRegex(@"\b(?:invoice|reference|account|policy|customer)\s*(?:no\.?|number|#)\s*[:.]?\s*(?<r>[A-Z0-9][A-Z0-9\-/]{2,})", RegexOptions.IgnoreCase)]
    private static partial Regex ReferencePattern();

    [GeneratedRegex(@"\b(?:service address|delivery address|lieferadresse|leistungsadresse)\b\s*:?\s*(?<a>[^\n]+)", RegexOptions.IgnoreCase)]
    private static partial Regex AddressPattern();

    public ExtractedDocumentFields Extract(string normalizedText, DocumentClass documentClass)
    {
        string? documentDate = null, dueDate = null;
        foreach (Match match in DatePattern().Matches(normalizedText))
        {
            // Rebuilding as yyyy-MM-dd and parsing exactly skips impossible dates such as 31.02.
            if (!DateTime.TryParseExact($"{match.Groups["y"]}-{match.Groups["m"]}-{match.Groups["d"]}", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                continue;
            // On the first line LastIndexOf gives -1, so the start is 0. Math.Max keeps a match at
            // index 0 from searching at -1.
            var lineStart = normalizedText.LastIndexOf('\n', Math.Max(0, match.Index - 1)) + 1;
            // A due label counts only on the date's own line, with no digits between it and the
            // date. Only the first due date and the first other date are kept.
            if (DueLabel().IsMatch(normalizedText[lineStart..match.Index]))
                dueDate ??= date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else
                documentDate ??= date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        var total = TotalPattern().Match(normalizedText);
        // c1 wins if both are present. Symbols map to codes, and written codes are uppercased.
        var currency = (total.Groups["c1"].Success ? total.Groups["c1"] : total.Groups["c2"]).Value.ToUpperInvariant() switch
        {
            "" => null,
            "€" => "EUR",
            "$" => "USD",
            "£" => "GBP",
            var code => code,
        };
        // This is the first line containing any letter, cut to 80 characters.
        var organization = normalizedText.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Any(char.IsLetter));
        var reference = ReferencePattern().Match(normalizedText);
        var address = AddressPattern().Match(normalizedText);
        return new ExtractedDocumentFields(
            organization is { Length: > 80 } ? organization[..80] : organization,
            documentDate,
            dueDate,
            reference.Success ? reference.Groups["r"].Value : null,
            total.Success ? ParseAmount(total.Groups["n"].Value) : null,
            total.Success ? currency : null,
            address.Success ? address.Groups["a"].Value.Trim() : null);
    }

    /// <summary>
    /// The last separator followed by exactly two digits is the decimal point; others group thousands.
    /// </summary>
    private static decimal ParseAmount(string number)
    {
        // For example, "1.234,56" gives 1234.56, "84.20" gives 84.20, and "1,234" has no cents and
        // gives 1234.
        var separator = number.LastIndexOfAny(['.', ',']);
        var hasCents = separator >= 0 && number.Length - separator == 3;
        var whole = (hasCents ? number[..separator] : number).Replace(".", "").Replace(",", "");
        return decimal.Parse(hasCents ? whole + "." + number[(separator + 1)..] : whole, CultureInfo.InvariantCulture);
    }
}
