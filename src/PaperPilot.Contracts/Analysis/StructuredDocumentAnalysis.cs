/*
 * Defines three immutable records for structured document analysis: a request holding the
 * extracted text, the allowed document types and an output character limit; a result holding raw
 * JSON, model identity or an error; and a record of document fields.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PaperPilot.Contracts.Analysis;

/// <summary>
/// Each property binds to a snake_case JSON name. Total is decimal?, so a JSON null reads as null,
/// but Confidence is a plain decimal and cannot be null.
/// </summary>
public sealed record StructuredDocumentAnalysis(
    [property: JsonPropertyName("document_type")] string DocumentType,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("organization")] string Organization,
    [property: JsonPropertyName("document_date")] string DocumentDate,
    [property: JsonPropertyName("due_date")] string DueDate,
    [property: JsonPropertyName("reference_number")] string ReferenceNumber,
    [property: JsonPropertyName("total")] decimal? Total,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("project")] string Project,
    [property: JsonPropertyName("suggested_category")] string SuggestedCategory,
    [property: JsonPropertyName("suggested_filename")] string SuggestedFilename,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("confidence")] decimal Confidence);

/// <summary>
/// Record equality compares AllowedDocumentTypes by reference, so two requests holding equal but
/// separate lists are not equal.
/// </summary>
public sealed record StructuredAnalysisRequest(
    string ExtractedText,
    IReadOnlyList<string> AllowedDocumentTypes,
    int MaxOutputCharacters);

public sealed record StructuredAnalysisResult(
    bool Success,
    string RawJson,
    string ModelId,
    string ModelVersion,
    string ErrorCode,
    string ErrorMessage);
