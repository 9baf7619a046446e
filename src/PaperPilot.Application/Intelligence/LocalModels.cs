/*
 * Holds the local model settings and result records, a self-test that checks the current engine
 * against a fixed sample, and the choice of runtime from a model pack. ModelRuntimeSelector takes
 * a pack manifest, an install folder and the detected graphics adapters. It returns absolute
 * server and model paths together with the GPU settings to use.
 */
using PaperPilot.Contracts.Analysis;
using PaperPilot.Core.Documents;

namespace PaperPilot.Application.Intelligence;

/// <summary>
/// The settings the command line reads, edits key by key with "with", and saves as a whole.
/// </summary>
public sealed record LocalModelConfiguration(
    string? LlamaServerPath,
    string? ModelPath,
    string? ModelId,
    HardwareProfile HardwareProfile,
    int MaxContextTokens,
    bool AllowGpuAcceleration,
    bool Enabled,
    string? RuntimeId,
    LocalModelRuntimeBackend RuntimeBackend,
    int GpuLayerCount);

public sealed record LocalModelValidationResult(bool Valid, string Status, IReadOnlyList<string> Errors);

public sealed record LocalModelSelfTestResult(bool Success, string Status, IReadOnlyList<string> Errors);

/// <summary>
/// Asks the current engine for one analysis of a built-in sample invoice and validates the answer.
/// </summary>
public sealed class LocalModelSelfTestService(ILocalInferenceEngine engine, IStructuredAnalysisValidator validator)
{
    private const string SampleInvoice = "Northwind Energy Ltd\nInvoice no: INV-1001\nDate: 2026-03-05\nDue date: 2026-04-01\nTotal: 84.20 EUR";

    public async Task<LocalModelSelfTestResult> RunAsync(CancellationToken cancellationToken)
    {
        // Health is read before the availability check so that its Detail can explain why no model
        // is available.
        var health = await engine.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        if (!await engine.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
            return new LocalModelSelfTestResult(false, "No local model is available.", [health.Detail]);

        var types = Enum.GetNames<DocumentClass>();
        // Every DocumentClass name is offered to the model, and the same names form the schema the
        // answer is checked against.
        var result = await engine.GenerateStructuredAsync(new StructuredAnalysisRequest(SampleInvoice, types, 2000), cancellationToken).ConfigureAwait(false);
        var validation = validator.Validate(result, new StructuredAnalysisSchema(types.ToHashSet()));
        return validation.IsValid
            ? new LocalModelSelfTestResult(true, $"Local model {health.ModelId} answered with a valid analysis.", [])
            : new LocalModelSelfTestResult(false, "The local model's answer is not valid.", validation.Errors);
    }
}

public interface ILocalHardwareDetector
{
    LocalHardwareInfo Detect();
}

public sealed record LocalHardwareInfo(IReadOnlyList<string> GraphicsAdapters);

/// <summary>
/// The manifest inside a model pack; ModelFile and each ServerPath are relative to its folder.
/// </summary>
public sealed record ModelPackDeliveryManifest(
    string PackId,
    string ModelId,
    string ModelFile,
    int MaxContextTokens,
    bool AllowGpuAcceleration,
    IReadOnlyList<ModelPackRuntime> Runtimes);

public sealed record ModelPackRuntime(string RuntimeId, LocalModelRuntimeBackend Backend, HardwareProfile HardwareProfile, string ServerPath, int GpuLayerCount);

public sealed record ResolvedModelRuntime(ModelPackRuntime Runtime, string LlamaServerPath, string ModelPath, int MaxContextTokens, bool AllowGpuAcceleration, int GpuLayerCount);

/// <summary>
/// With GPU allowed: Cuda for an NVIDIA adapter, else Vulkan for any adapter; otherwise the Cpu
/// runtime.
/// </summary>
public sealed class ModelRuntimeSelector
{
    /// <summary>
    /// GPU runtimes are considered only when allowGpu is true. When no matching GPU runtime is
    /// found, the choice falls back to the CPU runtime.
    /// </summary>
    public ResolvedModelRuntime Select(ModelPackDeliveryManifest manifest, string installDirectory, bool allowGpu, LocalHardwareInfo hardware)
    {
        if (allowGpu)
        {
            // Cuda is tried only when an adapter name contains the checked vendor string, ignoring
            // case.
            var runtime = hardware.GraphicsAdapters.Any(adapter => adapter.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                ? manifest.Runtimes.FirstOrDefault(candidate => candidate.Backend == LocalModelRuntimeBackend.Cuda)
                : null;
            if (hardware.GraphicsAdapters.Count > 0)
                runtime ??= manifest.Runtimes.FirstOrDefault(candidate => candidate.Backend == LocalModelRuntimeBackend.Vulkan);
            if (runtime is not null)
                return Resolve(manifest, installDirectory, runtime, true);
        }

        return SelectCpuFallback(manifest, installDirectory);
    }

    /// <summary>
    /// A pack without a CPU runtime fails here, even on the GPU path when no GPU runtime fits.
    /// </summary>
    public ResolvedModelRuntime SelectCpuFallback(ModelPackDeliveryManifest manifest, string installDirectory) =>
        Resolve(manifest, installDirectory,
            manifest.Runtimes.FirstOrDefault(candidate => candidate.Backend == LocalModelRuntimeBackend.Cpu)
                ?? throw new InvalidOperationException($"Model pack {manifest.PackId} has no CPU runtime."),
            false);

    /// <summary>
    /// Both relative paths are joined to the install folder and made absolute. The resolved GPU
    /// flag records which branch chose the runtime, and GPU layers drop to 0 for CPU.
    /// </summary>
    private static ResolvedModelRuntime Resolve(ModelPackDeliveryManifest manifest, string installDirectory, ModelPackRuntime runtime, bool gpu) => new(
        runtime,
        Path.GetFullPath(Path.Combine(installDirectory, runtime.ServerPath)),
        Path.GetFullPath(Path.Combine(installDirectory, manifest.ModelFile)),
        manifest.MaxContextTokens,
        gpu,
        gpu ? runtime.GpuLayerCount : 0);
}
