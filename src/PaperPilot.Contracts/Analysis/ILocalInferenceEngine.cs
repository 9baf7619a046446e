/*
 * Defines a local inference engine: it loads a model profile, reports whether it is available and
 * healthy, turns a structured analysis request into a result, and unloads the model, with every
 * call cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PaperPilot.Contracts.Analysis;

public interface ILocalInferenceEngine
{
    Task LoadModelAsync(ModelProfile profile, CancellationToken cancellationToken);
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
    Task<StructuredAnalysisResult> GenerateStructuredAsync(StructuredAnalysisRequest request, CancellationToken cancellationToken);
    Task<InferenceHealth> GetHealthAsync(CancellationToken cancellationToken);
    Task UnloadAsync(CancellationToken cancellationToken);
}
