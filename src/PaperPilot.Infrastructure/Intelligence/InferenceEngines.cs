using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PaperPilot.Contracts.Analysis;

namespace PaperPilot.Infrastructure.Intelligence;

/// <summary>
/// The engine in use while no model is loaded: documents are analysed by rules alone.
/// </summary>
public sealed class RulesOnlyLocalInferenceEngine : ILocalInferenceEngine
{
    public Task LoadModelAsync(ModelProfile profile, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("The rules-only engine cannot load a model.");

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken) => Task.FromResult(false);

    public Task<StructuredAnalysisResult> GenerateStructuredAsync(StructuredAnalysisRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(new StructuredAnalysisResult(false, "", "", "", "model_not_loaded", "No local model is loaded."));

    public Task<InferenceHealth> GetHealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new InferenceHealth(false, "Rules-Only", "No model loaded", "", "No local model is loaded; documents are analysed by rules only."));

    public Task UnloadAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed record LlamaCppInferenceOptions(
    string? ServerPath,
    string? ModelPath,
    string Host,
    int? Port,
    int? ThreadCount,
    TimeSpan StartupTimeout,
    TimeSpan RequestTimeout);

/// <summary>
/// Runs llama.cpp's server for one model and asks it over HTTP (/health, /completion).
/// </summary>
public sealed class LlamaCppServerInferenceEngine(LlamaCppInferenceOptions options) : ILocalInferenceEngine
{
    private static readonly string AnalysisKeys = string.Join(", ",
        typeof(StructuredDocumentAnalysis).GetProperties().Select(property => property.GetCustomAttribute<JsonPropertyNameAttribute>()!.Name));

    private readonly HttpClient _http = new() { Timeout = options.RequestTimeout };
    private readonly StringBuilder _serverErrors = new();
    private Process? _server;
    private Uri? _baseUri;
    private string _modelId = "";

    public async Task LoadModelAsync(ModelProfile profile, CancellationToken cancellationToken)
    {
        await UnloadAsync(cancellationToken).ConfigureAwait(false);
        var port = options.Port ?? FreePort();
        var start = new ProcessStartInfo(options.ServerPath ?? "") { RedirectStandardOutput = true, RedirectStandardError = true };
        // --ctx-size is the long form of -c; a server started through `dotnet file.cs` would lose -c to dotnet.
        foreach (var argument in new[] { "-m", options.ModelPath ?? profile.ModelPath, "--host", options.Host, "--port", port.ToString(), "--ctx-size", profile.MaxContextTokens.ToString() })
            start.ArgumentList.Add(argument);
        if (profile.AllowGpuAcceleration)
            foreach (var argument in new[] { "-ngl", profile.GpuLayerCount.ToString() })
                start.ArgumentList.Add(argument);
        if (options.ThreadCount is { } threads)
            foreach (var argument in new[] { "-t", threads.ToString() })
                start.ArgumentList.Add(argument);

        try
        {
            _server = Process.Start(start)!;
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException($"The llama.cpp server at '{options.ServerPath}' could not be started: {ex.Message}", ex);
        }

        _serverErrors.Clear();
        _server.ErrorDataReceived += (_, line) => { lock (_serverErrors) _serverErrors.AppendLine(line.Data); };
        _server.OutputDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        _baseUri = new Uri($"http://{options.Host}:{port}/");
        _modelId = profile.ModelId;

        var clock = Stopwatch.StartNew();
        while (!await IsHealthyAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_server.HasExited || clock.Elapsed > options.StartupTimeout)
            {
                var reason = _server.HasExited
                    ? $"The llama.cpp server exited with code {_server.ExitCode}: {_serverErrors.ToString().Trim()}"
                    : $"The llama.cpp server did not become healthy within {options.StartupTimeout.TotalSeconds:0} s.";
                await UnloadAsync(cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException(reason);
            }

            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    public Task<bool> IsAvailableAsync(CancellationToken cancellationToken) => IsHealthyAsync(cancellationToken);

    public async Task<StructuredAnalysisResult> GenerateStructuredAsync(StructuredAnalysisRequest request, CancellationToken cancellationToken)
    {
        if (_server is null || _server.HasExited)
            return new StructuredAnalysisResult(false, "", _modelId, "", "model_not_loaded", "No llama.cpp server is running.");

        var prompt = "You file documents. Answer with one JSON object and nothing else.\n"
            + $"Keys: {AnalysisKeys}\n"
            + $"Allowed document_type values: {string.Join(", ", request.AllowedDocumentTypes)}\n"
            + $"Document text:\n{request.ExtractedText}";
        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(_baseUri!, "completion"),
                new { prompt, n_predict = request.MaxOutputCharacters, temperature = 0 }, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return new StructuredAnalysisResult(true, answer.RootElement.GetProperty("content").GetString() ?? "", _modelId, "llama.cpp", "", "");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            return new StructuredAnalysisResult(false, "", _modelId, "llama.cpp", "inference_failed", ex.Message);
        }
    }

    public async Task<InferenceHealth> GetHealthAsync(CancellationToken cancellationToken)
    {
        if (_server is null || _server.HasExited)
            return new InferenceHealth(false, "llama.cpp", "Not loaded", _modelId, "No llama.cpp server is running.");
        return await IsHealthyAsync(cancellationToken).ConfigureAwait(false)
            ? new InferenceHealth(true, "llama.cpp", "Ready", _modelId, $"Serving {_modelId} at {_baseUri}.")
            : new InferenceHealth(false, "llama.cpp", "Unhealthy", _modelId, $"The server at {_baseUri} does not report healthy.");
    }

    public Task UnloadAsync(CancellationToken cancellationToken)
    {
        if (_server is not null)
        {
            if (!_server.HasExited)
            {
                _server.Kill(entireProcessTree: true);
                _server.WaitForExit();
            }

            _server.Dispose();
            _server = null;
        }

        return Task.CompletedTask;
    }

    private async Task<bool> IsHealthyAsync(CancellationToken cancellationToken)
    {
        if (_server is null || _server.HasExited)
            return false;
        try
        {
            using var response = await _http.GetAsync(new Uri(_baseUri!, "health"), cancellationToken).ConfigureAwait(false);
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

/// <summary>
/// On Windows, the display adapters' DriverDesc values under the display device class; elsewhere
/// no adapters are reported.
/// </summary>
public sealed class WindowsGraphicsHardwareDetector : PaperPilot.Application.Intelligence.ILocalHardwareDetector
{
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    public PaperPilot.Application.Intelligence.LocalHardwareInfo Detect()
    {
        if (!OperatingSystem.IsWindows())
            return new([]);

        var adapters = new List<string>();
        using var displayClass = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(DisplayClassKey);
        foreach (var name in displayClass?.GetSubKeyNames() ?? [])
        {
            using var adapter = displayClass!.OpenSubKey(name);
            if (adapter?.GetValue("DriverDesc") is string description)
                adapters.Add(description);
        }

        return new(adapters);
    }
}
