/*
 * Picks a document class by counting keyword hits in the normalized text together with the file
 * name. Each class has a fixed list of words and phrases. Classify checks every entry as a whole
 * word, case-insensitively, and turns the winning count into a confidence and a reason line.
 */
using System.Text.RegularExpressions;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;

namespace PaperPilot.Application.Intelligence;

/// <summary>
/// Counts the distinct keywords of each class (English and German) in the text and the file name;
/// the class with most hits wins, the earlier class on a tie.
/// </summary>
public sealed class KeywordDocumentClassifier : IDeterministicDocumentClassifier
{
    /// <summary>
    /// Order matters: on equal hit counts, the class listed first wins. Phrases overlap with single
    /// words, so text containing "invoice number" scores two Invoice hits.
    /// </summary>
    private static readonly (DocumentClass Class, string[] Words)[] Keywords =
    [
        (DocumentClass.Invoice, ["invoice", "rechnung", "invoice number", "rechnungsnummer", "amount due", "bill to", "payment terms"]),
        (DocumentClass.Receipt, ["receipt", "quittung", "kassenbon", "beleg", "cashier", "thank you for your purchase", "paid by card"]),
        (DocumentClass.UtilityBill, ["electricity", "strom", "utility", "meter reading", "zählerstand", "kwh", "water", "gas supply", "energy"]),
        (DocumentClass.BankStatement, ["bank statement", "kontoauszug", "account statement", "iban", "opening balance", "closing balance"]),
        (DocumentClass.Contract, ["contract", "vertrag", "agreement", "vereinbarung", "terms and conditions", "signature", "parties"]),
        (DocumentClass.ProductManual, ["manual", "user guide", "bedienungsanleitung", "handbuch", "instructions", "troubleshooting"]),
        (DocumentClass.GeneralCorrespondence, ["dear", "sehr geehrte", "sincerely", "mit freundlichen grüßen", "kind regards"]),
        (DocumentClass.TaxDocument, ["tax return", "steuer", "steuerbescheid", "finanzamt", "tax office", "taxable income", "irs"]),
        (DocumentClass.MedicalStatement, ["medical", "patient", "diagnosis", "arzt", "doctor", "clinic", "krankenhaus", "hospital"]),
        (DocumentClass.InsuranceDocument, ["insurance", "versicherung", "policy number", "premium", "coverage", "insured"]),
        (DocumentClass.PayStub, ["payslip", "pay stub", "gehaltsabrechnung", "gross pay", "net pay", "lohnabrechnung", "salary"]),
        (DocumentClass.Report, ["report", "bericht", "findings", "executive summary", "analysis"]),
    ];

    public DocumentClassificationResult Classify(string normalizedText, FileMetadata? metadata = null)
    {
        // Runs of '_', '-' and '.' in the file name become spaces, because '_' is a word character
        // and would otherwise hide a keyword from the \b boundaries.
        var text = normalizedText + "\n" + Regex.Replace(metadata?.FileName ?? "", @"[_\-.]+", " ");
        var best = Keywords
            .Select(entry => (entry.Class, Hits: entry.Words.Where(word => Regex.IsMatch(text, $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase)).ToArray()))
            .MaxBy(entry => entry.Hits.Length);
        if (best.Hits.Length == 0)
            return new DocumentClassificationResult(DocumentClass.Unknown, 0, ["No class keywords found."]);

        // One hit gives 0.55, two give 0.75, and three or more reach the cap of 0.95.
        return new DocumentClassificationResult(best.Class, Math.Min(0.95, 0.35 + 0.2 * best.Hits.Length), [$"{best.Class} keywords: {string.Join(", ", best.Hits)}."]);
    }
}
