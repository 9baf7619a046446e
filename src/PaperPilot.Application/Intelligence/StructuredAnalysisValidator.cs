using System.Globalization;
using System.Text.Json;
using PaperPilot.Contracts.Analysis;

namespace PaperPilot.Application.Intelligence;

/// <summary>
/// Checks a model's raw answer against the schema and reports every error at once.
/// </summary>
public sealed class StructuredAnalysisValidator : IStructuredAnalysisValidator
{
    public StructuredAnalysisValidationResult Validate(StructuredAnalysisResult result, StructuredAnalysisSchema schema)
    {
        if (!result.Success)
            return StructuredAnalysisValidationResult.Invalid([$"{result.ErrorCode}: {result.ErrorMessage}"]);

        StructuredDocumentAnalysis? analysis;
        try
        {
            analysis = JsonSerializer.Deserialize<StructuredDocumentAnalysis>(result.RawJson);
        }
        catch (JsonException ex)
        {
            return StructuredAnalysisValidationResult.Invalid([$"The answer is not valid analysis JSON: {ex.Message}"]);
        }

        if (analysis is null)
            return StructuredAnalysisValidationResult.Invalid(["The answer is empty."]);

        var errors = new List<string>();
        if (!schema.AllowedDocumentTypes.Contains(analysis.DocumentType ?? ""))
            errors.Add($"document_type '{analysis.DocumentType}' is not allowed.");
        foreach (var (name, value) in new[]
        {
            ("document_type", analysis.DocumentType), ("title", analysis.Title), ("organization", analysis.Organization),
            ("document_date", analysis.DocumentDate), ("due_date", analysis.DueDate), ("reference_number", analysis.ReferenceNumber),
            ("currency", analysis.Currency), ("project", analysis.Project), ("suggested_category", analysis.SuggestedCategory),
            ("suggested_filename", analysis.SuggestedFilename),
        })
            if (value?.Length > schema.MaxStringLength)
                errors.Add($"{name} is longer than {schema.MaxStringLength} characters.");
        if (analysis.Reason?.Length > schema.MaxReasonLength)
            errors.Add($"reason is longer than {schema.MaxReasonLength} characters.");
        if (analysis.Confidence is < 0 or > 1)
            errors.Add("confidence must lie between 0 and 1.");
        if (analysis.Total < 0)
            errors.Add("total must not be negative.");
        foreach (var (name, value) in new[] { ("document_date", analysis.DocumentDate), ("due_date", analysis.DueDate) })
            if (!string.IsNullOrEmpty(value) && !DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                errors.Add($"{name} '{value}' is not a yyyy-MM-dd date.");

        return errors.Count == 0 ? StructuredAnalysisValidationResult.Valid(analysis) : StructuredAnalysisValidationResult.Invalid(errors);
    }
}
