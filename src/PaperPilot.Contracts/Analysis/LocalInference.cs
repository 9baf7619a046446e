/*
 * Records for a local model's configuration, its health report, the limits on structured analysis
 * output, and the result of checking that output. The two factory methods keep a result's validity
 * flag, analysis and errors consistent with each other.
 */
using System;
using System.Collections.Generic;

namespace PaperPilot.Contracts.Analysis;

public sealed record ModelProfile(
    HardwareProfile HardwareProfile,
    string ModelId,
    string ModelPath,
    int MaxContextTokens,
    bool AllowGpuAcceleration,
    LocalModelRuntimeBackend RuntimeBackend = LocalModelRuntimeBackend.Cpu,
    int GpuLayerCount = 0);

public sealed record InferenceHealth(
    bool IsAvailable,
    string Backend,
    string Status,
    string ModelId,
    string Detail);

/// <summary>
/// Length limits default to 160 for ordinary strings and 800 for reasons.
/// </summary>
public sealed record StructuredAnalysisSchema(
    IReadOnlySet<string> AllowedDocumentTypes,
    int MaxStringLength = 160,
    int MaxReasonLength = 800);

public sealed record StructuredAnalysisValidationResult(
    bool IsValid,
    StructuredDocumentAnalysis? Analysis,
    IReadOnlyList<string> Errors)
{
    public static StructuredAnalysisValidationResult Valid(StructuredDocumentAnalysis analysis)
    {
        // An empty array rather than null lets callers enumerate Errors without a null check.
        return new StructuredAnalysisValidationResult(true, analysis, Array.Empty<string>());
    }

    public static StructuredAnalysisValidationResult Invalid(IReadOnlyList<string> errors)
    {
        // An invalid result always carries a null analysis.
        return new StructuredAnalysisValidationResult(false, null, errors);
    }
}
