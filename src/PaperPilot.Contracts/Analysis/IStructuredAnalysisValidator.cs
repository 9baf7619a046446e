/*
 * Declares a check of a structured analysis result against a schema.
 */
namespace PaperPilot.Contracts.Analysis;

public interface IStructuredAnalysisValidator
{
    StructuredAnalysisValidationResult Validate(StructuredAnalysisResult result, StructuredAnalysisSchema schema);
}
