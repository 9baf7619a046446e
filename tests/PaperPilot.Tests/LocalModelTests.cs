/*
 * Covers the local-model path in three parts. The llama.cpp server engine runs a repository
 * script, and its structured answer is validated against the DocumentClass names. A model pack is
 * installed from a catalog served by an in-memory HTTP handler. A runtime backend is chosen from a
 * pack manifest and the listed graphics adapters. The installer test checks the refusals for
 * Personal, for a download URL that is not trusted and for a wrong SHA-256, around one successful
 * install that writes the manifest path and model id to settings. A self test on the rules-only
 * engine fails because no model is loaded.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using PaperPilot.Application.Intelligence;
using PaperPilot.Contracts.Analysis;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Licensing;
using PaperPilot.Infrastructure.Database;
using PaperPilot.Infrastructure.Intelligence;

namespace PaperPilot.Tests;

public sealed class LocalModelTests
{
    /// <summary>
    /// Every DocumentClass name. The request and the validation schema use the same set, so the
    /// answer's document type must be one of them.
    /// </summary>
    private static readonly string[] Types = Enum.GetNames<DocumentClass>();

    /// <summary>
    /// Answers every request with 200 OK and the bytes the delegate returns for its URI, so one
    /// handler serves both the catalog JSON and the pack zip.
    /// </summary>
    private sealed class ServingHandler(Func<Uri, byte[]> serve) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(serve(request.RequestUri!)) });
    }

    [Fact]
    public async Task LlamaCppEngineRunsTheServerAndItsAnswerValidates()
    {
        using var temp = new TempFolder();
        var model = temp.Write("model.gguf", "weights");
        // The server program is the C# script under stubs/, found through RepositoryFile, and the
        // host is the loopback address.
        var options = new LlamaCppInferenceOptions(TempFolder.RepositoryFile("stubs/llama-server.cs"), model, "127.0.0.1", null, null, TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(30));
        var engine = new LlamaCppServerInferenceEngine(options);
        await engine.LoadModelAsync(new ModelProfile(HardwareProfile.Lightweight, "tiny", model, 2048, false), default);
        // LoadModelAsync leaves a server running, so the finally block unloads it even when an
        // assertion fails; after that IsAvailableAsync reports false.
        try
        {
            Assert.True((await engine.GetHealthAsync(default)).IsAvailable);
            var result = await engine.GenerateStructuredAsync(new StructuredAnalysisRequest("Northwind Energy\nInvoice no 7", Types, 2000), default);
            var validation = new StructuredAnalysisValidator().Validate(result, new StructuredAnalysisSchema(Types.ToHashSet()));
            Assert.True(validation.IsValid, string.Join("; ", validation.Errors));
            Assert.Equal(("Invoice", "Northwind Energy"), (validation.Analysis!.DocumentType, validation.Analysis.Organization));
        }
        finally
        {
            await engine.UnloadAsync(default);
        }

        Assert.False(await engine.IsAvailableAsync(default));
        // The with expression copies the options record, changing only ServerPath. Loading then
        // throws, and the message names the missing path.
        var missing = new LlamaCppServerInferenceEngine(options with { ServerPath = "/nonexistent/llama-server" });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => missing.LoadModelAsync(new ModelProfile(HardwareProfile.Lightweight, "tiny", model, 2048, false), default));
        Assert.Contains("/nonexistent/llama-server", error.Message);
    }

    [Fact]
    public async Task InstallerChecksEditionTrustAndHashBeforeSavingThePack()
    {
        using var temp = new TempFolder();
        var settings = new SqliteUserSettingStore(await temp.DatabaseAsync());
        using var zip = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed. The using
        // blocks must end before ToArray, because disposing the archive is what writes the zip's
        // central directory.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        await using (var manifest = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
            await manifest.WriteAsync("""{"packId":"p1","modelId":"tiny-1","modelFile":"m.gguf","maxContextTokens":2048,"allowGpuAcceleration":false,"runtimes":[]}""");
        var pack = zip.ToArray();
        // Lower-case hex SHA-256 of the exact pack bytes, placed in the catalog entry.
        var sha = Convert.ToHexStringLower(SHA256.HashData(pack));
        var downloadUrl = "packs/p1.zip";
        // Paths ending in .zip get the pack, and every other request gets the catalog JSON. The
        // lambda captures pack and downloadUrl as variables, so reassigning them below changes
        // what later requests receive. The second catalog entry requires a GPU.
        var handler = new ServingHandler(uri => uri.AbsolutePath.EndsWith(".zip") ? pack : Encoding.UTF8.GetBytes(
            $$"""{"packs":[{"packId":"p1","name":"Tiny","version":"1.0","requiresGpu":false,"sizeBytes":1,"sha256":"{{sha}}","downloadUrl":"{{downloadUrl}}"},{"packId":"g","requiresGpu":true}]}"""));
        // Local function that builds a fresh installer for the given edition. Every installer
        // shares the settings store, the handler and the packs folder under the temp root.
        ModelPackInstaller Installer(PaperPilotEdition edition) => new(new FixedEdition(edition), settings, new HttpClient(handler),
            ModelPackInstallerOptions.CreateDefault(Path.Combine(temp.Root, "packs")), new WindowsGraphicsHardwareDetector());
        var catalog = new Uri("https://packs.test/catalog");

        // With these arguments, the two-entry catalog yields a single pack.
        Assert.Single((await Installer(PaperPilotEdition.Pro).FetchCatalogAsync(catalog, null, true, default)).Packs);
        Assert.Contains("Pro or Business", (await Installer(PaperPilotEdition.Personal).InstallFromCatalogAsync(catalog, null, false, default)).Status);
        var installed = await Installer(PaperPilotEdition.Pro).InstallFromCatalogAsync(catalog, "key", false, default);
        Assert.True(installed.Success, string.Join("; ", installed.Errors));
        // A successful install stores the manifest path and the manifest's modelId under these
        // keys. The manifest is saved under packs/<packId>/<version>.
        Assert.Equal((installed.ManifestPath, "tiny-1"), (await settings.GetAsync("model.pack_manifest_path", default), await settings.GetAsync("model.model_id", default)));
        Assert.True(File.Exists(Path.Combine(temp.Root, "packs", "p1", "1.0", "manifest.json")));

        // This URL carries user info in its authority, and it is refused as not trusted even
        // though the host matches the catalog's.
        downloadUrl = "http://user@packs.test/p1.zip";
        Assert.Contains("not trusted", (await Installer(PaperPilotEdition.Pro).InstallFromCatalogAsync(catalog, null, false, default)).Status);
        downloadUrl = "packs/p1.zip";
        // The URL is restored, but the served bytes change while sha was computed once above. The
        // catalog hash is now stale, so the install fails on the SHA-256 check.
        pack = [1, 2, 3];
        Assert.Contains("SHA-256", (await Installer(PaperPilotEdition.Pro).InstallFromCatalogAsync(catalog, null, false, default)).Status);
    }

    [Fact]
    public async Task SelectorPicksTheBackendAndSelfTestNeedsALoadedModel()
    {
        // Local factory making one runtime per backend, with its llama-server path under
        // bin/<backend>. The manifest lists Cpu, Vulkan and Cuda in that order.
        ModelPackRuntime Runtime(LocalModelRuntimeBackend backend) => new(backend.ToString(), backend, HardwareProfile.Balanced, $"bin/{backend}/llama-server", 99);
        var manifest = new ModelPackDeliveryManifest("p", "m", "m.gguf", 4096, true, [Runtime(LocalModelRuntimeBackend.Cpu), Runtime(LocalModelRuntimeBackend.Vulkan), Runtime(LocalModelRuntimeBackend.Cuda)]);
        var selector = new ModelRuntimeSelector();
        // Runs the selector with the GPU flag and a list of adapter names, and returns the chosen
        // backend.
        LocalModelRuntimeBackend Pick(bool gpu, params string[] adapters) => selector.Select(manifest, "/packs/p", gpu, new LocalHardwareInfo(adapters)).Runtime.Backend;

        // With both adapter names listed, Cuda wins; the single name on the next line gets Vulkan.
        // An empty list gives Cpu, and so does the flag false with a named adapter.
        Assert.Equal(LocalModelRuntimeBackend.Cuda, Pick(true, "Intel UHD", "NVIDIA RTX 4060"));
        Assert.Equal(LocalModelRuntimeBackend.Vulkan, Pick(true, "AMD Radeon"));
        Assert.Equal(LocalModelRuntimeBackend.Cpu, Pick(true));
        Assert.Equal(LocalModelRuntimeBackend.Cpu, Pick(false, "NVIDIA RTX 4060"));
        // The CPU fallback joins the pack folder with the Cpu runtime's relative path and reports
        // 0 GPU layers, although the manifest entry holds 99.
        Assert.Equal(("/packs/p/bin/Cpu/llama-server", 0), (selector.SelectCpuFallback(manifest, "/packs/p").LlamaServerPath, selector.SelectCpuFallback(manifest, "/packs/p").GpuLayerCount));

        // The rules-only engine has no model loaded, so the self test fails and its first error
        // says so.
        var selfTest = await new LocalModelSelfTestService(new RulesOnlyLocalInferenceEngine(), new StructuredAnalysisValidator()).RunAsync(default);
        Assert.False(selfTest.Success);
        Assert.Contains("No local model is loaded", selfTest.Errors[0]);
    }
}
