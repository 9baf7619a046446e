/*
 * Composes the app's local services over one SQLite database file and exposes them as properties,
 * along with operations for exports, mobile-capture ingestion, local model loading, model-pack
 * catalogs and online licensing. The constructor only wires objects to a shared connection factory
 * and a reloadable approved-path policy. ReviewActions and FolderProcessor stay null until
 * InitializeAsync has run migrations, loaded approved roots and seeded default settings. Pipelines
 * capture the current inference engine when built, so loading or unloading a model also rebuilds
 * FolderProcessor. Model settings, generated device and trial ids, and the catalog address all
 * persist as string key/value pairs in the user setting store.
 */
using System.IO;
using System.Net.Http;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PaperPilot.Application.Licensing;
using PaperPilot.Application.Intelligence;
using PaperPilot.Application.Processing;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Licensing;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;
using PaperPilot.Contracts.Analysis;
using PaperPilot.Infrastructure.Database;
using PaperPilot.Infrastructure.Files;
using PaperPilot.Infrastructure.Documents;
using PaperPilot.Infrastructure.Intelligence;

namespace PaperPilot.App.Runtime;

public sealed class PaperPilotRuntime
{
    /// <summary>
    /// Fallback catalog address. GetModelPackCatalogUrlAsync and SaveModelPackCatalogUrlAsync
    /// substitute it whenever a supplied or stored value is blank or fails the installer options'
    /// URI check.
    /// </summary>
    private const string DefaultModelPackCatalogUrl = "https://api.belvaria.example/v1/products/paperpilot/model-packs/catalog";
    /// <summary>
    /// Base address LicenseApiBaseUri uses when the environment variable below is unset or blank.
    /// </summary>
    private const string DefaultLicenseApiUrl = "https://api.belvaria.example";
    /// <summary>
    /// Read on every licence request rather than once, so changing it affects the next call.
    /// </summary>
    private const string LicenseApiUrlEnvironmentVariable = "PAPERPILOT_LICENSE_API_URL";
    /// <summary>
    /// Read once in the constructor through IsTruthy.
    /// </summary>
    private const string AllowDevelopmentEditionSwitchingEnvironmentVariable = "PAPERPILOT_ALLOW_DEVELOPMENT_EDITION_SWITCH";
    /// <summary>
    /// May hold either an inline PEM block or a path to a PEM file; AddLicensePublicKey decides
    /// which by looking for the PEM marker.
    /// </summary>
    private const string LicensePublicKeyEnvironmentVariable = "PAPERPILOT_LICENSE_PUBLIC_KEY_PEM";
    /// <summary>
    /// Setting keys for identifiers generated once and then reused on later licence and trial
    /// requests.
    /// </summary>
    private const string OnlineDeviceIdSettingKey = "license.online_device_id";
    private const string HomeTrialIdSettingKey = "license.home_trial_id";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the converter
    /// maps enums to and from their names. The same options read installed pack manifests and
    /// serialise licence request bodies in JsonContent, so a change here affects both.
    /// </summary>
    private static readonly JsonSerializerOptions ModelPackJsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Static, so every ModelPackInstaller in the process shares this one client and its default
    /// timeout.
    /// </summary>
    private static readonly HttpClient ModelPackHttpClient = new();

    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly SqliteMigrator _migrator;
    /// <summary>
    /// Starts with no roots. ReloadApprovedRootsAsync fills it, and this same instance is passed to
    /// the file action service and to every pipeline, so replacing roots reaches all of them
    /// without rebuilding anything.
    /// </summary>
    private readonly ReloadableApprovedPathPolicy _pathPolicy;
    private readonly SqliteAuditLog _auditLog;
    private readonly FileSystemHashService _hashService;
    private readonly SqliteFileActionStore _fileActionStore;
    /// <summary>
    /// Combines the path policy, hashing, the file action store and the audit log. Review actions
    /// and pipelines both run file moves through this one instance.
    /// </summary>
    private readonly ControlledFileActionService _controlledFileActionService;
    /// <summary>
    /// Held as the concrete type as well as through EditionService, because the trial flow calls
    /// RecordHomeTrialActivationAsync through this field.
    /// </summary>
    private readonly LocalEditionService _localEditionService;
    /// <summary>
    /// Used both by runtime selection when resolving an installed pack and by every model-pack
    /// installer.
    /// </summary>
    private readonly ILocalHardwareDetector _hardwareDetector = new WindowsGraphicsHardwareDetector();
    private readonly ModelRuntimeSelector _runtimeSelector = new();

    /// <summary>
    /// Builds objects only and never runs the migrator, so tables may not exist until
    /// InitializeAsync has completed.
    /// </summary>
    public PaperPilotRuntime(string databasePath)
    {
        DatabasePath = databasePath;
        _connectionFactory = new SqliteConnectionFactory(databasePath);
        _migrator = new SqliteMigrator(_connectionFactory);
        _pathPolicy = new ReloadableApprovedPathPolicy([]);
        _auditLog = new SqliteAuditLog(_connectionFactory);
        _hashService = new FileSystemHashService();
        _fileActionStore = new SqliteFileActionStore(_connectionFactory);
        _controlledFileActionService = new ControlledFileActionService(_pathPolicy, _hashService, _fileActionStore, _auditLog);

        // Every store below shares the one connection factory, so all of them read and write the
        // same database file.
        Queue = new SqliteProcessingQueue(_connectionFactory, new ProcessingStateMachine());
        DocumentStore = new SqliteDocumentStore(_connectionFactory);
        TextStore = new SqliteDocumentTextStore(_connectionFactory);
        AnalysisStore = new SqliteDocumentAnalysisStore(_connectionFactory);
        ApprovedRootStore = new SqliteApprovedRootStore(_connectionFactory);
        WatchedFolderStore = new SqliteWatchedFolderStore(_connectionFactory);
        SettingStore = new SqliteUserSettingStore(_connectionFactory);
        // Evaluated once here. Only "1", "true" or "yes", in any case, enable switching; changing
        // the variable later has no effect on this instance.
        AllowDevelopmentEditionSwitching = IsTruthy(Environment.GetEnvironmentVariable(AllowDevelopmentEditionSwitchingEnvironmentVariable));
        // Keys are loaded from DataDirectory, which depends on DatabasePath. That is why
        // DatabasePath has to be assigned before this call.
        _localEditionService = new LocalEditionService(
            SettingStore,
            new LocalEditionServiceOptions(LoadLicenseSignaturePublicKeysPem(DataDirectory), AllowDevelopmentEditionSwitching));
        EditionService = _localEditionService;
        RuleStore = new SqliteRuleStore(_connectionFactory);
        ReviewQueueReader = new SqliteReviewQueueReader(_connectionFactory);
        SearchReader = new SqliteSearchIndexReader(_connectionFactory);
        AuditReader = new SqliteAuditEventReader(_connectionFactory);
        LocalIndexMaintenance = new SqliteLocalIndexMaintenanceService(_connectionFactory, _auditLog);
        // Starts as the rules-only engine. LoadConfiguredModelAsync and UnloadModelAsync swap it,
        // which is why InferenceEngine has a private setter.
        InferenceEngine = new RulesOnlyLocalInferenceEngine();
        // The executable is given as a bare command name, so whether it is found depends on the
        // process environment.
        OcrEngine = new TesseractCommandLineOcrEngine(new TesseractOcrOptions("tesseract", "eng"));
    }


    public string DatabasePath { get; }
    /// <summary>
    /// Exports, reports, model packs and one licence key location all live here. The fallback
    /// applies only when GetDirectoryName returns null, as for a root path. A bare file name yields
    /// an empty string instead, and files then land relative to the working directory.
    /// </summary>
    public string DataDirectory => Path.GetDirectoryName(DatabasePath) ?? AppContext.BaseDirectory;
    public IProcessingQueue Queue { get; }
    public IDocumentStore DocumentStore { get; }
    public IDocumentTextStore TextStore { get; }
    public IDocumentAnalysisStore AnalysisStore { get; }
    public IApprovedRootStore ApprovedRootStore { get; }
    public IWatchedFolderStore WatchedFolderStore { get; }
    public IUserSettingStore SettingStore { get; }
    public IEditionService EditionService { get; }
    public bool AllowDevelopmentEditionSwitching { get; }
    public IRuleStore RuleStore { get; }
    public IReviewQueueReader ReviewQueueReader { get; }
    public ISearchIndexReader SearchReader { get; }
    public IAuditEventReader AuditReader { get; }
    public ILocalIndexMaintenanceService LocalIndexMaintenance { get; }
    public ILocalInferenceEngine InferenceEngine { get; private set; }
    public IOcrEngine OcrEngine { get; }
    /// <summary>
    /// Null until InitializeAsync runs, despite the non-nullable type; reading it earlier gives
    /// null.
    /// </summary>
    public ReviewActionService ReviewActions { get; private set; } = null!;
    /// <summary>
    /// Also replaced whenever a model is loaded or unloaded, so callers should not cache an old
    /// instance.
    /// </summary>
    public FolderProcessingService FolderProcessor { get; private set; } = null!;
    /// <summary>
    /// Creates the per-user local application data folder and its PaperPilot subfolder if they are
    /// missing, so the returned path's directory exists. The database file itself is not created
    /// here.
    /// </summary>
    public static string DefaultDatabasePath()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PaperPilot");
        Directory.CreateDirectory(root);
        return Path.Combine(root, "paperpilot.db");
    }

    /// <summary>
    /// Must finish once before ReviewActions or FolderProcessor are used. Migrations run first
    /// because every later step reads tables.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _migrator.ApplyAsync(cancellationToken).ConfigureAwait(false);
        // Roots are loaded before the services are built, so the first pipeline already sees the
        // approved destinations.
        await ReloadApprovedRootsAsync(cancellationToken).ConfigureAwait(false);
        ReviewActions = new ReviewActionService(DocumentStore, AnalysisStore, ApprovedRootStore, _controlledFileActionService, _fileActionStore, _auditLog, RuleStore, new ApprovedRootDestinationSuggester());
        FolderProcessor = new FolderProcessingService(WatchedFolderStore, DocumentStore, Queue, CreatePipeline());
        // Defaults are written only when a key has no value, so user choices survive restarts. A
        // stored empty string is not null and is kept as is.
        if (await SettingStore.GetAsync("processing.mode", cancellationToken).ConfigureAwait(false) is null)
            await SettingStore.SaveAsync("processing.mode", "review", cancellationToken).ConfigureAwait(false);
        if (await SettingStore.GetAsync("hardware.profile", cancellationToken).ConfigureAwait(false) is null)
            await SettingStore.SaveAsync("hardware.profile", "Rules-Only", cancellationToken).ConfigureAwait(false);
        if (await SettingStore.GetAsync("processing.run_on_battery", cancellationToken).ConfigureAwait(false) is null)
            await SettingStore.SaveAsync("processing.run_on_battery", "false", cancellationToken).ConfigureAwait(false);
        // The returned licence is not used here; the call is made for its effect on the edition
        // service at startup.
        await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the stored roots into the shared path policy. Call this after editing approved roots
    /// so that file actions and existing pipelines see the change.
    /// </summary>
    public async Task ReloadApprovedRootsAsync(CancellationToken cancellationToken)
    {
        var roots = await ApprovedRootStore.ListAsync(cancellationToken).ConfigureAwait(false);
        _pathPolicy.ReplaceRoots(roots);
    }

    /// <summary>
    /// Each call builds a new pipeline around the current InferenceEngine and OcrEngine. Pipelines
    /// built earlier keep the engine they were given. The text extractor combines native
    /// extraction, OCR and page rendering through the pdftoppm command.
    /// </summary>
    public DocumentProcessingPipeline CreatePipeline() => new(
        Queue,
        new DefaultFileStabilityDetector(),
        _pathPolicy,
        _hashService,
        DocumentStore,
        new ExactDuplicateDetector(_connectionFactory),
        new FileTypeDetector(),
        new CompositeDocumentTextExtractor(new NativeDocumentTextExtractor(), OcrEngine, new PopplerCommandLinePdfPageRenderer(new PopplerPdfRendererOptions("pdftoppm", 200, "png"))),
        TextStore,
        AnalysisStore,
        ApprovedRootStore,
        new KeywordDocumentClassifier(),
        new RegexFieldExtractor(),
        new DeterministicFilenameGenerator(),
        new ApprovedRootDestinationSuggester(),
        new ApplicationConfidenceScorer(),
        _auditLog,
        InferenceEngine,
        new StructuredAnalysisValidator(),
        new DeterministicRuleEngine(RuleStore),
        new LocalAutomaticProcessingPolicy(EditionService, SettingStore),
        _controlledFileActionService);

    /// <summary>
    /// Gathers watched folders, destination roots, engine health, three settings and the licence,
    /// then writes a plain-text report into DataDirectory and returns its path. Settings that are
    /// missing are shown with the same defaults InitializeAsync seeds.
    /// </summary>
    public async Task<string> ExportPrivacyReportAsync(CancellationToken cancellationToken)
    {
        var watchedFolders = await WatchedFolderStore.ListAsync(cancellationToken).ConfigureAwait(false);
        var destinationRoots = await ApprovedRootStore.ListAsync(cancellationToken).ConfigureAwait(false);
        var modelHealth = await InferenceEngine.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        var ocrHealth = await OcrEngine.GetHealthAsync(cancellationToken).ConfigureAwait(false);
        // Reads hardware.profile, which is a different key from the model.hardware_profile setting
        // used by the local model configuration.
        var hardwareProfile = await SettingStore.GetAsync("hardware.profile", cancellationToken).ConfigureAwait(false) ?? "Rules-Only";
        var processingMode = await SettingStore.GetAsync("processing.mode", cancellationToken).ConfigureAwait(false) ?? "review";
        var runOnBattery = await SettingStore.GetAsync("processing.run_on_battery", cancellationToken).ConfigureAwait(false) ?? "false";
        var license = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
        var report = new StringBuilder();
        report.AppendLine("PaperPilot Privacy Report");
        report.AppendLine("Publisher: Solbevia Labs");
        // The timestamp inside the report is UTC in round-trip format, while the file name below
        // uses local time.
        report.AppendLine($"Generated: {DateTimeOffset.UtcNow:O}");
        report.AppendLine();
        // These three lines are fixed text and are not read from any setting.
        report.AppendLine("Local processing: enabled");
        report.AppendLine("Cloud AI: disabled");
        report.AppendLine("Telemetry: disabled by product policy");
        report.AppendLine($"Database: {DatabasePath}");
        report.AppendLine($"Hardware profile: {hardwareProfile}");
        report.AppendLine($"Edition: {license.Edition}");
        report.AppendLine($"License source: {license.Source}");
        report.AppendLine($"License status: {license.Status}");
        report.AppendLine($"License ID: {license.LicenseId ?? "(none)"}");
        // Shows "(never)" when the licence carries no expiry.
        report.AppendLine($"License expires: {license.ExpiresAt?.ToString("O") ?? "(never)"}");
        report.AppendLine($"Processing mode: {processingMode}");
        report.AppendLine($"Run on battery: {runOnBattery}");
        report.AppendLine($"Model backend: {modelHealth.Backend}");
        report.AppendLine($"Model status: {modelHealth.Status}");
        report.AppendLine($"OCR backend: {ocrHealth.Backend}");
        report.AppendLine($"OCR status: {ocrHealth.Status}");
        report.AppendLine();
        report.AppendLine("Watched folders:");
        foreach (var folder in watchedFolders)
            report.AppendLine($"- {folder.Path.FullPath}{(folder.Enabled ? " enabled" : " disabled")}");
        report.AppendLine();
        report.AppendLine("Approved destination roots:");
        foreach (var root in destinationRoots)
            report.AppendLine($"- {root.Path.FullPath}");

        // The name has one-second resolution, so two reports in the same second share a path, and
        // WriteAllTextAsync overwrites the earlier one.
        var reportPath = Path.Combine(DataDirectory, $"PrivacyReport-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(reportPath, report.ToString(), cancellationToken).ConfigureAwait(false);
        return reportPath;
    }

    public async Task DeleteLocalIndexAsync(CancellationToken cancellationToken)
    {
        await LocalIndexMaintenance.DeleteLocalIndexAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues the uploaded file and records an audit event, then drains the whole processing queue
    /// on this call, not only the new job. Pre-extracted text is applied only to the job created
    /// here; other leased jobs get default options. The result reports the new job's document id
    /// and final state, plus how many jobs were processed in total.
    /// </summary>
    public async Task<MobileCaptureIngestResult> IngestMobileCaptureFileAsync(
        string filePath,
        string originalFileName,
        string plaintextSha256,
        string documentType,
        string destinationHint,
        string? extractedText,
        CancellationToken cancellationToken)
    {
        // Only filePath is checked; the other strings are passed on as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var detection = new DocumentDetection(LocalPath.From(filePath), DateTimeOffset.UtcNow);
        var jobId = await Queue.EnqueueAsync(detection, cancellationToken).ConfigureAwait(false);
        // The audit payload records only whether extracted text arrived, never the text itself.
        await _auditLog.RecordAsync(
            AuditEvent.Create(
                "MobileCaptureReceived",
                AuditSeverity.Information,
                "PaperPilot received an encrypted local-network upload from the mobile capture companion.",
                null,
                null,
                JsonSerializer.Serialize(new
                {
                    filePath,
                    originalFileName,
                    plaintextSha256,
                    documentType,
                    destinationHint,
                    extracted = string.IsNullOrWhiteSpace(extractedText) ? "none" : "encrypted sidecar received"
                })),
            cancellationToken).ConfigureAwait(false);

        // These keep their initial values if the loop never leases the new job, for example when
        // another worker holds it. The message then says the capture was queued.
        Guid? documentId = null;
        ProcessingJobState finalState = ProcessingJobState.Detected;
        var processedJobCount = 0;

        while (true)
        {
            // Each lease runs for five minutes under this worker name. The loop ends only when
            // LeaseNextAsync returns null, so jobs queued by other sources are processed here too.
            var job = await Queue.LeaseNextAsync("paperpilot-mobile-capture", TimeSpan.FromMinutes(5), cancellationToken).ConfigureAwait(false);
            if (job is null)
                break;

            processedJobCount++;
            // Supplied text replaces extraction only for this call's own job, and it is labelled
            // with a source name for the pipeline.
            var options = job.Id == jobId && !string.IsNullOrWhiteSpace(extractedText)
                ? new DocumentProcessingPipelineOptions(
                    FileStabilityPolicy.Default,
                    CleanPreExtractedText(extractedText),
                    "Mobile Capture OCR")
                : DocumentProcessingPipelineOptions.Default;
            // A fresh pipeline per job, so each job uses whatever inference engine is current at
            // that moment.
            var result = await CreatePipeline().ProcessAsync(job, options, cancellationToken).ConfigureAwait(false);
            if (job.Id == jobId)
            {
                documentId = result.DocumentId;
                finalState = result.FinalState;
            }
        }

        var message = documentId is null
            ? "Mobile capture was queued for processing."
            : $"Mobile capture processed locally and is {finalState}.";

        return new MobileCaptureIngestResult(jobId, documentId, finalState, processedJobCount, message);
    }

    private static string? CleanPreExtractedText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var cleaned = new string(value
            .Where(ch => !char.IsControl(ch) || ch is '\n' or '\r' or '\t')
            .ToArray())
            .Trim();

        // The 200,000 limit counts UTF-16 chars, not bytes.
        return cleaned.Length <= 200_000 ? cleaned : cleaned[..200_000];
    }

    /// <summary>
    /// Writes every rule, with enums as names, into a timestamped JSON file in DataDirectory. The
    /// same one-second name collision applies as for the privacy report.
    /// </summary>
    public async Task<string> ExportRulesAsync(CancellationToken cancellationToken)
    {
        var rules = await RuleStore.ListAsync(cancellationToken).ConfigureAwait(false);
        var exportPath = Path.Combine(DataDirectory, $"RulesExport-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.json");
        var json = JsonSerializer.Serialize(new { ExportedAt = DateTimeOffset.UtcNow, Rules = rules }, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });
        await File.WriteAllTextAsync(exportPath, json, cancellationToken).ConfigureAwait(false);
        return exportPath;
    }

    public async Task<string> ExportAuditAsync(CancellationToken cancellationToken)
    {
        // Exports whatever ListRecentAsync returns for a count of 1000, so events beyond that are
        // not in the file.
        var events = await AuditReader.ListRecentAsync(1000, cancellationToken).ConfigureAwait(false);
        var exportPath = Path.Combine(DataDirectory, $"AuditExport-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.json");
        var json = JsonSerializer.Serialize(new { ExportedAt = DateTimeOffset.UtcNow, Events = events }, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } });
        await File.WriteAllTextAsync(exportPath, json, cancellationToken).ConfigureAwait(false);
        return exportPath;
    }

    /// <summary>
    /// Reads each model.* setting and falls back field by field. A missing or unparseable profile
    /// gives RulesOnly, context 4096, backend Auto and GPU layers 0. The two flags are true only
    /// for "true" in any case. For example, model.max_context_tokens "8k" yields 4096. Path and id
    /// fields pass through as stored, including the empty strings that Save writes for nulls.
    /// </summary>
    public async Task<LocalModelConfiguration> GetLocalModelConfigurationAsync(CancellationToken cancellationToken)
    {
        var profileText = await SettingStore.GetAsync("model.hardware_profile", cancellationToken).ConfigureAwait(false) ?? HardwareProfile.RulesOnly.ToString();
        var profile = Enum.TryParse<HardwareProfile>(profileText, ignoreCase: true, out var parsedProfile) ? parsedProfile : HardwareProfile.RulesOnly;
        var maxContextText = await SettingStore.GetAsync("model.max_context_tokens", cancellationToken).ConfigureAwait(false);
        var maxContext = int.TryParse(maxContextText, out var parsedContext) ? parsedContext : 4096;
        var runtimeBackendText = await SettingStore.GetAsync("model.runtime_backend", cancellationToken).ConfigureAwait(false);
        var runtimeBackend = Enum.TryParse<LocalModelRuntimeBackend>(runtimeBackendText, ignoreCase: true, out var parsedRuntimeBackend)
            ? parsedRuntimeBackend
            : LocalModelRuntimeBackend.Auto;
        var gpuLayersText = await SettingStore.GetAsync("model.gpu_layers", cancellationToken).ConfigureAwait(false);
        var gpuLayers = int.TryParse(gpuLayersText, out var parsedGpuLayers) ? parsedGpuLayers : 0;

        return new LocalModelConfiguration(
            await SettingStore.GetAsync("model.llama_server_path", cancellationToken).ConfigureAwait(false),
            await SettingStore.GetAsync("model.model_path", cancellationToken).ConfigureAwait(false),
            await SettingStore.GetAsync("model.model_id", cancellationToken).ConfigureAwait(false),
            profile,
            maxContext,
            string.Equals(await SettingStore.GetAsync("model.allow_gpu", cancellationToken).ConfigureAwait(false), "true", StringComparison.OrdinalIgnoreCase),
            string.Equals(await SettingStore.GetAsync("model.enabled", cancellationToken).ConfigureAwait(false), "true", StringComparison.OrdinalIgnoreCase),
            await SettingStore.GetAsync("model.runtime_id", cancellationToken).ConfigureAwait(false),
            runtimeBackend,
            gpuLayers);
    }

    /// <summary>
    /// Nulls are stored as empty strings, which Get then returns as empty rather than null.
    /// Validation treats both alike through IsNullOrWhiteSpace. Booleans are written as "true" or
    /// "false" so the reader's comparison matches.
    /// </summary>
    public async Task SaveLocalModelConfigurationAsync(LocalModelConfiguration configuration, CancellationToken cancellationToken)
    {
        await SettingStore.SaveAsync("model.llama_server_path", configuration.LlamaServerPath ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.model_path", configuration.ModelPath ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.model_id", configuration.ModelId ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.hardware_profile", configuration.HardwareProfile.ToString(), cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.max_context_tokens", configuration.MaxContextTokens.ToString(), cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.allow_gpu", configuration.AllowGpuAcceleration ? "true" : "false", cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.enabled", configuration.Enabled ? "true" : "false", cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.runtime_id", configuration.RuntimeId ?? string.Empty, cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.runtime_backend", configuration.RuntimeBackend.ToString(), cancellationToken).ConfigureAwait(false);
        await SettingStore.SaveAsync("model.gpu_layers", configuration.GpuLayerCount.ToString(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the resolved configuration, so when an installed manifest exists, the file paths
    /// tested are those chosen by the runtime selector rather than the stored ones. It collects
    /// every problem instead of stopping at the first, and the edition check does not block the
    /// file checks.
    /// </summary>
    public async Task<LocalModelValidationResult> ValidateLocalModelConfigurationAsync(CancellationToken cancellationToken)
    {
        var capabilities = await EditionService.GetCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
        var configuration = await ResolveInstalledRuntimeAsync(await GetLocalModelConfigurationAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        var errors = new List<string>();
        if (!capabilities.LocalModelPacks)
            errors.Add("Local model packs require Pro or Business edition.");

        if (string.IsNullOrWhiteSpace(configuration.LlamaServerPath) || !File.Exists(configuration.LlamaServerPath))
            errors.Add("llama.cpp server executable was not found.");

        if (string.IsNullOrWhiteSpace(configuration.ModelPath) || !File.Exists(configuration.ModelPath))
            errors.Add("Local model file was not found.");

        // A resolved manifest can supply this value, so the check can fail even when the stored
        // setting is large enough.
        if (configuration.MaxContextTokens < 1024)
            errors.Add("Max context tokens must be at least 1024.");

        return errors.Count == 0
            ? new LocalModelValidationResult(true, "Local model pack settings are valid.", [])
            : new LocalModelValidationResult(false, "Local model pack settings need attention.", errors);
    }

    /// <summary>
    /// Resolves and validates the configuration, then starts a llama.cpp server engine. If loading
    /// fails with GPU allowed, it retries once on the CPU fallback runtime. On success it swaps
    /// InferenceEngine, rebuilds FolderProcessor and marks model.enabled true. It returns the
    /// validation result, so its message is the one reported on success.
    /// </summary>
    public async Task<LocalModelValidationResult> LoadConfiguredModelAsync(CancellationToken cancellationToken)
    {
        LlamaCppServerInferenceEngine? engine = null;
        // Resolved separately from the copy inside ValidateLocalModelConfigurationAsync; both read
        // the same settings and manifest.
        var configuration = await ResolveInstalledRuntimeAsync(await GetLocalModelConfigurationAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        var validation = await ValidateLocalModelConfigurationAsync(cancellationToken).ConfigureAwait(false);
        if (!validation.Valid)
            return validation;

        try
        {
            engine = await LoadEngineAsync(configuration, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The retry depends on the resolved flag, which ResolveInstalledRuntimeAsync has
            // already combined with the manifest's GPU permission.
            if (configuration.AllowGpuAcceleration)
            {
                try
                {
                    var fallback = await ResolveCpuFallbackRuntimeAsync(configuration, cancellationToken).ConfigureAwait(false);
                    engine = await LoadEngineAsync(fallback, cancellationToken).ConfigureAwait(false);
                    configuration = fallback;
                }
                catch (Exception fallbackEx)
                {
                    // Both the GPU and the fallback error messages are returned so the user sees
                    // why each attempt failed.
                    return new LocalModelValidationResult(false, "Local model pack failed to load.", [ex.Message, fallbackEx.Message]);
                }
            }
            else
            {
                return new LocalModelValidationResult(false, "Local model pack failed to load.", [ex.Message]);
            }
        }

        // The previous engine is unloaded only once the new one has loaded, so a failed load keeps
        // it; otherwise its server process would outlive the replacement.
        await InferenceEngine.UnloadAsync(cancellationToken).ConfigureAwait(false);
        InferenceEngine = engine!;
        // Rebuilt so that new pipelines receive the new engine.
        FolderProcessor = new FolderProcessingService(WatchedFolderStore, DocumentStore, Queue, CreatePipeline());
        // Only the enabled flag is written; the resolved paths and backend are not saved back into
        // the model.* settings.
        await SettingStore.SaveAsync("model.enabled", "true", cancellationToken).ConfigureAwait(false);

        return validation;
    }

    private async Task<LlamaCppServerInferenceEngine> LoadEngineAsync(LocalModelConfiguration configuration, CancellationToken cancellationToken)
    {
        var engine = new LlamaCppServerInferenceEngine(
            new LlamaCppInferenceOptions(
                configuration.LlamaServerPath,
                configuration.ModelPath,
                "127.0.0.1",
                null,
                null,
                TimeSpan.FromSeconds(configuration.AllowGpuAcceleration ? 180 : 120),
                TimeSpan.FromSeconds(configuration.AllowGpuAcceleration ? 120 : 180)));

        await engine.LoadModelAsync(
                new ModelProfile(
                    configuration.HardwareProfile,
                    string.IsNullOrWhiteSpace(configuration.ModelId) ? Path.GetFileNameWithoutExtension(configuration.ModelPath) : configuration.ModelId,
                    configuration.ModelPath,
                    configuration.MaxContextTokens,
                    configuration.AllowGpuAcceleration,
                    configuration.RuntimeBackend,
                    configuration.GpuLayerCount),
                cancellationToken)
            .ConfigureAwait(false);

        return engine;
    }

    /// <summary>
    /// When the pack manifest setting points to a readable manifest, replaces the runtime-related
    /// fields with the selector's pick for the detected hardware. Otherwise the input comes back
    /// unchanged. GPU is allowed only if both the configuration and the manifest allow it; for
    /// example, user true and manifest false gives false.
    /// </summary>
    private async Task<LocalModelConfiguration> ResolveInstalledRuntimeAsync(LocalModelConfiguration configuration, CancellationToken cancellationToken)
    {
        var manifest = await TryReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is null)
            return configuration;

        // The install directory is the folder containing the manifest file. A setting with no
        // directory part returns the configuration unchanged.
        var installDirectory = Path.GetDirectoryName(await SettingStore.GetAsync("model.pack_manifest_path", cancellationToken).ConfigureAwait(false));
        if (string.IsNullOrWhiteSpace(installDirectory))
            return configuration;

        var allowGpu = configuration.AllowGpuAcceleration && manifest.AllowGpuAcceleration;
        // Hardware is detected afresh on every resolve rather than cached.
        var resolved = _runtimeSelector.Select(manifest, installDirectory, allowGpu, _hardwareDetector.Detect());

        // ModelId and Enabled are carried over from the input, and every other field is taken from
        // the selection.
        return configuration with
        {
            LlamaServerPath = resolved.LlamaServerPath,
            ModelPath = resolved.ModelPath,
            HardwareProfile = resolved.Runtime.HardwareProfile,
            MaxContextTokens = resolved.MaxContextTokens,
            AllowGpuAcceleration = resolved.AllowGpuAcceleration,
            RuntimeId = resolved.Runtime.RuntimeId,
            RuntimeBackend = resolved.Runtime.Backend,
            GpuLayerCount = resolved.GpuLayerCount
        };
    }

    /// <summary>
    /// With a manifest and install directory, asks the selector for its CPU runtime and forces GPU
    /// off with zero layers. Without them, it keeps the existing paths and only clears the GPU
    /// settings and resets the backend to Auto.
    /// </summary>
    private async Task<LocalModelConfiguration> ResolveCpuFallbackRuntimeAsync(LocalModelConfiguration configuration, CancellationToken cancellationToken)
    {
        var manifest = await TryReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false);
        var manifestPath = await SettingStore.GetAsync("model.pack_manifest_path", cancellationToken).ConfigureAwait(false);
        var installDirectory = string.IsNullOrWhiteSpace(manifestPath) ? null : Path.GetDirectoryName(manifestPath);
        if (manifest is not null && !string.IsNullOrWhiteSpace(installDirectory))
        {
            var fallback = _runtimeSelector.SelectCpuFallback(manifest, installDirectory);
            return configuration with
            {
                LlamaServerPath = fallback.LlamaServerPath,
                ModelPath = fallback.ModelPath,
                HardwareProfile = fallback.Runtime.HardwareProfile,
                MaxContextTokens = fallback.MaxContextTokens,
                AllowGpuAcceleration = false,
                RuntimeId = fallback.Runtime.RuntimeId,
                RuntimeBackend = fallback.Runtime.Backend,
                GpuLayerCount = 0
            };
        }

        return configuration with
        {
            AllowGpuAcceleration = false,
            RuntimeBackend = LocalModelRuntimeBackend.Auto,
            GpuLayerCount = 0
        };
    }

    /// <summary>
    /// Returns null when the setting is blank, the file is missing, the JSON is invalid or the
    /// document is the literal null. Other I/O errors, such as a locked file, propagate to the
    /// caller.
    /// </summary>
    private async Task<ModelPackDeliveryManifest?> TryReadInstalledManifestAsync(CancellationToken cancellationToken)
    {
        var manifestPath = await SettingStore.GetAsync("model.pack_manifest_path", cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath))
            return null;

        try
        {
            await using var stream = File.OpenRead(manifestPath);
            return await JsonSerializer.DeserializeAsync<ModelPackDeliveryManifest>(stream, ModelPackJsonOptions, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unloads the current engine first, then falls back to rules-only, rebuilds FolderProcessor
    /// with it and stores model.enabled as false.
    /// </summary>
    public async Task UnloadModelAsync(CancellationToken cancellationToken)
    {
        await InferenceEngine.UnloadAsync(cancellationToken).ConfigureAwait(false);
        InferenceEngine = new RulesOnlyLocalInferenceEngine();
        FolderProcessor = new FolderProcessingService(WatchedFolderStore, DocumentStore, Queue, CreatePipeline());
        await SettingStore.SaveAsync("model.enabled", "false", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Tests whichever engine is current, which is the rules-only engine when no model has been
    /// loaded.
    /// </summary>
    public async Task<LocalModelSelfTestResult> RunLocalModelSelfTestAsync(CancellationToken cancellationToken)
    {
        var service = new LocalModelSelfTestService(
            InferenceEngine,
            new StructuredAnalysisValidator());

        return await service.RunAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the trimmed stored URL if it passes the installer options' URI check. A non-blank
    /// stored value that fails is overwritten with the default, so later reads skip the rewrite. A
    /// blank setting is left untouched.
    /// </summary>
    public async Task<string> GetModelPackCatalogUrlAsync(CancellationToken cancellationToken)
    {
        var setting = await SettingStore.GetAsync("model.pack_catalog_url", cancellationToken).ConfigureAwait(false);
        if (IsTrustedModelPackCatalogUrl(setting))
            return setting!.Trim();

        if (!string.IsNullOrWhiteSpace(setting))
            await SettingStore.SaveAsync("model.pack_catalog_url", DefaultModelPackCatalogUrl, cancellationToken).ConfigureAwait(false);

        return DefaultModelPackCatalogUrl;
    }

    public async Task SaveModelPackCatalogUrlAsync(string? catalogUrl, CancellationToken cancellationToken)
    {
        // A value that fails the check is replaced by the default instead of being rejected, so
        // the caller gets no error.
        var value = IsTrustedModelPackCatalogUrl(catalogUrl) ? catalogUrl!.Trim() : DefaultModelPackCatalogUrl;
        await SettingStore.SaveAsync("model.pack_catalog_url", value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts the trimmed key, a persistent device id and the machine name to the activation
    /// endpoint. It then builds an activation record from the JSON response and hands it to the
    /// edition service. Every failure path returns Failed along with the current licence so the
    /// caller can keep showing it.
    /// </summary>
    public async Task<OnlineLicenseActivationResult> ActivateSolbeviaLicenseKeyAsync(string? licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
            return OnlineLicenseActivationResult.Failed(
                "License key is required.",
                ["Enter a Solbevia Labs PaperPilot license key."],
                current);
        }

        try
        {
            using var httpClient = CreateLicenseApiHttpClient();
            // The endpoint path starts with a slash, so combining it with the base replaces any
            // path the base carries; a base ending in a segment such as /api loses that segment.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(LicenseApiBaseUri(), "/v1/licenses/activate"))
            {
                Content = JsonContent(new
                {
                    licenseKey = licenseKey.Trim(),
                    deviceId = await GetOrCreateOnlineDeviceIdAsync(cancellationToken).ConfigureAwait(false),
                    deviceName = Environment.MachineName,
                    productSlug = "paperpilot"
                })
            };

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
                return OnlineLicenseActivationResult.Failed(
                    "Solbevia Labs license activation failed.",
                    [ExtractApiError(responseText)],
                    current);
            }

            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;
            var licenseElement = root.GetProperty("license");
            // Licence expiry may be missing or null, but the top-level expires_at is required as
            // an integer number of Unix seconds. The key value passed on is derived from the
            // trimmed key by LocalEditionService.LicenseKeySha256.
            var activation = new PaperPilotOnlineLicenseActivation(
                GetRequiredString(licenseElement, "id"),
                GetRequiredString(licenseElement, "label"),
                GetRequiredString(licenseElement, "plan"),
                UnixSecondsOrNull(licenseElement, "expires_at"),
                UnixSeconds(root, "expires_at"),
                LocalEditionService.LicenseKeySha256(licenseKey.Trim()),
                GetRequiredString(root, "activation_token"));

            return await EditionService.ActivateOnlineLicenseAsync(activation, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
            return OnlineLicenseActivationResult.Failed(
                "Solbevia Labs license activation failed.",
                [ex.Message],
                current);
        }
    }

    /// <summary>
    /// Makes up to three requests in order: register or log in, resend verification when an
    /// existing account is unverified, then start the trial with the account token. The email and
    /// password checks run before any network call. The email must contain '@' and the password
    /// must be at least 10 chars.
    /// </summary>
    public async Task<OnlineLicenseActivationResult> StartSolbeviaAccountTrialAsync(string? email, string? password, bool createAccount, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@', StringComparison.Ordinal))
        {
            var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
            return OnlineLicenseActivationResult.Failed(
                "Account email is required.",
                ["Enter a valid email address for your Solbevia Labs account."],
                current);
        }

        if (string.IsNullOrWhiteSpace(password) || password.Length < 10)
        {
            var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
            return OnlineLicenseActivationResult.Failed(
                "Account password is required.",
                ["Enter a Solbevia Labs account password with at least 10 characters."],
                current);
        }

        try
        {
            using var httpClient = CreateLicenseApiHttpClient();
            var accountPath = createAccount ? "/v1/accounts/register" : "/v1/accounts/login";
            using var accountRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(LicenseApiBaseUri(), accountPath))
            {
                Content = JsonContent(new { email = email.Trim(), password })
            };

            using var accountResponse = await httpClient.SendAsync(accountRequest, cancellationToken).ConfigureAwait(false);
            var accountResponseText = await accountResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!accountResponse.IsSuccessStatusCode)
            {
                var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
                return OnlineLicenseActivationResult.Failed(
                    createAccount ? "Solbevia Labs account creation failed." : "Solbevia Labs account login failed.",
                    [ExtractApiError(accountResponseText)],
                    current);
            }

            using var accountDocument = JsonDocument.Parse(accountResponseText);
            var accountRoot = accountDocument.RootElement;
            var accountToken = GetRequiredString(accountRoot, "account_token");
            // An unverified account stops the flow before the trial request. For a login, the
            // message is replaced by the outcome of a verification resend.
            if (AccountEmailVerificationRequired(accountRoot))
            {
                var verificationMessage = AccountVerificationMessage(email, createAccount);
                if (!createAccount)
                    verificationMessage = await TryResendAccountVerificationAsync(httpClient, accountToken, email, cancellationToken).ConfigureAwait(false);

                var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
                return OnlineLicenseActivationResult.Failed(
                    "Verify your email to start the PaperPilot trial.",
                    [verificationMessage],
                    current);
            }

            // The trial id is stored before the request, so a failed attempt reuses the same id on
            // retry.
            var trialId = await GetOrCreateHomeTrialIdAsync(cancellationToken).ConfigureAwait(false);

            using var trialRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(LicenseApiBaseUri(), "/v1/products/paperpilot/trials/start"))
            {
                Content = JsonContent(new
                {
                    trialId,
                    deviceId = await GetOrCreateOnlineDeviceIdAsync(cancellationToken).ConfigureAwait(false),
                    deviceName = Environment.MachineName,
                    appVersion = ApplicationVersion()
                })
            };
            // The account token is sent only on this request, not as a client default header.
            trialRequest.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accountToken);

            using var trialResponse = await httpClient.SendAsync(trialRequest, cancellationToken).ConfigureAwait(false);
            var trialResponseText = await trialResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!trialResponse.IsSuccessStatusCode)
            {
                var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
                return OnlineLicenseActivationResult.Failed(
                    "PaperPilot trial could not be started.",
                    [ExtractApiError(trialResponseText)],
                    current);
            }

            using var trialDocument = JsonDocument.Parse(trialResponseText);
            var root = trialDocument.RootElement;
            var licenseElement = root.GetProperty("license");
            var licenseExpiresAt = UnixSecondsOrNull(licenseElement, "expires_at");
            var tokenExpiresAt = UnixSeconds(root, "expires_at");
            // The earlier of licence and token expiry. For example, a licence ending in 48 hours
            // and a token ending in 30 days gives 48 hours. A null licence expiry yields the token
            // expiry.
            var effectiveExpiresAt = EarlierDate(licenseExpiresAt, tokenExpiresAt) ?? tokenExpiresAt;
            var activation = new PaperPilotOnlineLicenseActivation(
                GetRequiredString(licenseElement, "id"),
                GetRequiredString(licenseElement, "label"),
                GetRequiredString(licenseElement, "plan"),
                licenseExpiresAt,
                tokenExpiresAt,
                GetRequiredString(root, "license_key_sha256"),
                GetRequiredString(root, "activation_token"));

            var activationResult = await EditionService.ActivateOnlineLicenseAsync(activation, cancellationToken).ConfigureAwait(false);
            // The trial expiry and account email are recorded only after the edition service
            // accepts the activation.
            if (activationResult.Success)
            {
                await _localEditionService.RecordHomeTrialActivationAsync(effectiveExpiresAt, cancellationToken).ConfigureAwait(false);
                await SettingStore.SaveAsync("license.home_trial_account_email", email.Trim(), cancellationToken).ConfigureAwait(false);
            }

            return activationResult;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
            return OnlineLicenseActivationResult.Failed(
                "PaperPilot trial could not be started.",
                [ex.Message],
                current);
        }
    }

    /// <summary>
    /// Asks for a seven-day trial on the plan matching the current edition, and returns the
    /// server's request id. Local licence state is not changed here. A failed request returns the
    /// API error text rather than the current licence.
    /// </summary>
    public async Task<PaperPilotTrialRequestResult> RequestTemporaryProTrialAsync(string? email, string? licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@', StringComparison.Ordinal))
            return PaperPilotTrialRequestResult.Failed("Enter a valid account email address.");

        try
        {
            var current = await EditionService.GetLicenseAsync(cancellationToken).ConfigureAwait(false);
            using var httpClient = CreateLicenseApiHttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(LicenseApiBaseUri(), "/v1/products/paperpilot/trial-requests"))
            {
                Content = JsonContent(new
                {
                    email = email.Trim(),
                    licenseKey = licenseKey!.Trim(),
                    requestedPlan = PlanForEdition(current.Edition),
                    requestedTrialId = "paperpilot-pro-trial",
                    requestedDurationDays = 7,
                    appVersion = ApplicationVersion()
                })
            };

            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return PaperPilotTrialRequestResult.Failed(ExtractApiError(responseText));

            using var document = JsonDocument.Parse(responseText);
            var requestElement = document.RootElement.GetProperty("trial_request");
            return PaperPilotTrialRequestResult.Succeeded(
                "Temporary Pro request sent. Watch for approval from Solbevia Labs.",
                GetRequiredString(requestElement, "id"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return PaperPilotTrialRequestResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Defaults to allowing GPU acceleration.
    /// </summary>
    public async Task<ModelPackCatalogResult> FetchModelPackCatalogAsync(string? catalogUrl, string? licenseKey, CancellationToken cancellationToken)
        => await FetchModelPackCatalogAsync(catalogUrl, licenseKey, true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Rejects relative or unparseable URLs, and URLs failing the options check, before any network
    /// call. The URL is saved only after a successful fetch, through SaveModelPackCatalogUrlAsync,
    /// which checks it again.
    /// </summary>
    public async Task<ModelPackCatalogResult> FetchModelPackCatalogAsync(string? catalogUrl, string? licenseKey, bool allowGpuAcceleration, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(catalogUrl, UriKind.Absolute, out var uri))
            return ModelPackCatalogResult.Failed("The model-pack catalog URL is not valid.", ["Enter an absolute HTTPS catalog URL."]);

        var installer = CreateModelPackInstaller();
        var trustErrors = DefaultModelPackInstallerOptions().ValidateTrustedUri(uri);
        if (trustErrors.Count > 0)
            return ModelPackCatalogResult.Failed("The model-pack catalog URL is not trusted.", trustErrors);

        var result = await installer.FetchCatalogAsync(uri, licenseKey, allowGpuAcceleration, cancellationToken).ConfigureAwait(false);
        if (result.Success)
            await SaveModelPackCatalogUrlAsync(catalogUrl, cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Defaults to allowing GPU acceleration.
    /// </summary>
    public async Task<ModelPackInstallResult> InstallModelPackFromCatalogAsync(string? catalogUrl, string? licenseKey, CancellationToken cancellationToken)
        => await InstallModelPackFromCatalogAsync(catalogUrl, licenseKey, true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Same gating as the catalog fetch: URL shape and options check first, then the install, and
    /// the URL is saved only on success.
    /// </summary>
    public async Task<ModelPackInstallResult> InstallModelPackFromCatalogAsync(string? catalogUrl, string? licenseKey, bool allowGpuAcceleration, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(catalogUrl, UriKind.Absolute, out var uri))
            return ModelPackInstallResult.Failed("The model-pack catalog URL is not valid.", ["Enter an absolute HTTPS catalog URL."]);

        var installer = CreateModelPackInstaller();
        var trustErrors = DefaultModelPackInstallerOptions().ValidateTrustedUri(uri);
        if (trustErrors.Count > 0)
            return ModelPackInstallResult.Failed("The model-pack catalog URL is not trusted.", trustErrors);

        var result = await installer.InstallFromCatalogAsync(uri, licenseKey, allowGpuAcceleration, cancellationToken).ConfigureAwait(false);
        if (result.Success)
            await SaveModelPackCatalogUrlAsync(catalogUrl, cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Every installer shares one HttpClient, built without the 20-second timeout the licence client uses.
    /// </summary>
    private ModelPackInstaller CreateModelPackInstaller()
        => new(
            EditionService,
            SettingStore,
            ModelPackHttpClient,
            DefaultModelPackInstallerOptions(),
            _hardwareDetector);

    /// <summary>
    /// Built afresh on each call, rooted at a ModelPacks folder inside DataDirectory, so a
    /// different database location changes where packs go.
    /// </summary>
    private ModelPackInstallerOptions DefaultModelPackInstallerOptions()
        => ModelPackInstallerOptions.CreateDefault(Path.Combine(DataDirectory, "ModelPacks"));

    /// <summary>
    /// True only for a non-blank, absolute URI that gives no errors from the options check.
    /// Surrounding whitespace is trimmed before parsing.
    /// </summary>
    private bool IsTrustedModelPackCatalogUrl(string? catalogUrl)
    {
        if (string.IsNullOrWhiteSpace(catalogUrl) || !Uri.TryCreate(catalogUrl.Trim(), UriKind.Absolute, out var uri))
            return false;

        return DefaultModelPackInstallerOptions().ValidateTrustedUri(uri).Count == 0;
    }

    /// <summary>
    /// Any non-blank stored value is reused exactly as stored. Otherwise a new id is made from a
    /// fixed prefix plus 32 hex digits in Guid N format, then saved.
    /// </summary>
    private async Task<string> GetOrCreateOnlineDeviceIdAsync(CancellationToken cancellationToken)
    {
        var existing = await SettingStore.GetAsync(OnlineDeviceIdSettingKey, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(existing))
            return existing;

        var deviceId = "paperpilot-" + Guid.NewGuid().ToString("N");
        await SettingStore.SaveAsync(OnlineDeviceIdSettingKey, deviceId, cancellationToken).ConfigureAwait(false);
        return deviceId;
    }

    /// <summary>
    /// A stored value is reused only if LooksLikeTrialId accepts it; it is returned trimmed and
    /// lower-cased but not rewritten. For example, "  ABCDEF0123456789  " returns
    /// "abcdef0123456789", while "trial-1" is replaced by a newly saved 32-hex-digit id.
    /// </summary>
    private async Task<string> GetOrCreateHomeTrialIdAsync(CancellationToken cancellationToken)
    {
        var existing = await SettingStore.GetAsync(HomeTrialIdSettingKey, cancellationToken).ConfigureAwait(false);
        if (LooksLikeTrialId(existing))
            return existing!.Trim().ToLowerInvariant();

        var trialId = Guid.NewGuid().ToString("N");
        await SettingStore.SaveAsync(HomeTrialIdSettingKey, trialId, cancellationToken).ConfigureAwait(false);
        return trialId;
    }

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back, so "x/" and "x//" give the same
    /// base. A value that is not an absolute URI makes the Uri constructor throw.
    /// </summary>
    private static Uri LicenseApiBaseUri()
    {
        var configured = Environment.GetEnvironmentVariable(LicenseApiUrlEnvironmentVariable);
        return new Uri((string.IsNullOrWhiteSpace(configured) ? DefaultLicenseApiUrl : configured.Trim()).TrimEnd('/') + "/");
    }

    /// <summary>
    /// A new client per operation, disposed by the caller's using, with a 20-second timeout and a
    /// user agent carrying the assembly version.
    /// </summary>
    private static HttpClient CreateLicenseApiHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PaperPilot/" + ApplicationVersion());
        return client;
    }

    /// <summary>
    /// Uses "0.0.0" when the assembly has no version.
    /// </summary>
    private static string ApplicationVersion()
        => typeof(PaperPilotRuntime).Assembly.GetName().Version?.ToString() ?? "0.0.0";

    /// <summary>
    /// Serialised with the shared web options, so anonymous property names such as licenseKey keep
    /// their camelCase form.
    /// </summary>
    private static StringContent JsonContent(object payload)
        => new(JsonSerializer.Serialize(payload, ModelPackJsonOptions), Encoding.UTF8, MediaTypeNames.Application.Json);

    /// <summary>
    /// Any edition other than Pro or Business maps to the home plan.
    /// </summary>
    private static string PlanForEdition(PaperPilotEdition edition)
        => edition switch
        {
            PaperPilotEdition.Pro => "paperpilot-pro",
            PaperPilotEdition.Business => "paperpilot-business",
            _ => "paperpilot-home"
        };

    /// <summary>
    /// An explicit boolean flag decides when present. Otherwise verification is required only when
    /// account.email_verified_at exists and is null or a blank string. For example,
    /// {"account":{"email_verified_at":null}} gives true, while a missing account object or missing
    /// field gives false.
    /// </summary>
    private static bool AccountEmailVerificationRequired(JsonElement accountRoot)
    {
        if (accountRoot.TryGetProperty("email_verification_required", out var explicitFlag) &&
            explicitFlag.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            return explicitFlag.GetBoolean();
        }

        return accountRoot.TryGetProperty("account", out var accountElement)
               && accountElement.ValueKind == JsonValueKind.Object
               && accountElement.TryGetProperty("email_verified_at", out var verifiedAt)
               && (verifiedAt.ValueKind == JsonValueKind.Null
                   || (verifiedAt.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(verifiedAt.GetString())));
    }

    /// <summary>
    /// New accounts get the sent-link wording; logins get the retry wording, which
    /// TryResendAccountVerificationAsync also reuses as a prefix.
    /// </summary>
    private static string AccountVerificationMessage(string email, bool createAccount)
    {
        if (!createAccount)
            return $"Verify {email.Trim()} from the link in your inbox, then try starting the trial again.";

        return $"We sent a verification link to {email.Trim()}. Click that link, then choose Log in here to start the 48-hour trial on this computer.";
    }

    /// <summary>
    /// Asks the server to send a new verification email and folds the outcome into the message
    /// returned. Only network errors and timeouts are caught here; other exceptions reach the
    /// caller's handler.
    /// </summary>
    private async Task<string> TryResendAccountVerificationAsync(HttpClient httpClient, string accountToken, string email, CancellationToken cancellationToken)
    {
        using var resendRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(LicenseApiBaseUri(), "/v1/accounts/email/resend"))
        {
            Content = JsonContent(new { })
        };
        resendRequest.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accountToken);

        try
        {
            using var response = await httpClient.SendAsync(resendRequest, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return AccountVerificationMessage(email, false) + " PaperPilot could not send another verification email: " + ExtractApiError(text);

            return $"We sent a fresh verification link to {email.Trim()}. Click that link, then come back and log in to start the 48-hour trial.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return AccountVerificationMessage(email, false) + " PaperPilot could not send another verification email: " + ex.Message;
        }
    }

    /// <summary>
    /// Prefers the string value of a top-level error property. Otherwise it falls back to the
    /// trimmed raw body, or a generic sentence when the body is blank. JSON without an error
    /// property therefore comes back as the raw JSON text.
    /// </summary>
    private static string ExtractApiError(string? responseText)
    {
        try
        {
            using var document = JsonDocument.Parse(responseText!);
            if (document.RootElement.TryGetProperty("error", out var error))
                return error.GetString() ?? "The request could not be completed.";
        }
        catch (JsonException)
        {
        }

        return string.IsNullOrWhiteSpace(responseText) ? "The request could not be completed." : responseText.Trim();
    }

    /// <summary>
    /// Accepts only a non-blank JSON string. Numbers, nulls and empty strings all throw, which the
    /// callers' exception filters turn into a Failed result.
    /// </summary>
    private static string GetRequiredString(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            return value.GetString()!;

        throw new InvalidOperationException($"The license API response did not include {propertyName}.");
    }

    /// <summary>
    /// Requires an integer that fits in Int64; for example, 86400 gives one day after the Unix
    /// epoch. A non-number value makes TryGetInt64 itself throw InvalidOperationException, the same
    /// type as the explicit throw.
    /// </summary>
    private static DateTimeOffset UnixSeconds(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var value) && value.TryGetInt64(out var seconds))
            return DateTimeOffset.FromUnixTimeSeconds(seconds);

        throw new InvalidOperationException($"The license API response did not include {propertyName}.");
    }

    /// <summary>
    /// A missing or null property gives null, and so does a number that is not an integer. A string
    /// value still throws from TryGetInt64.
    /// </summary>
    private static DateTimeOffset? UnixSecondsOrNull(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;

        return value.TryGetInt64(out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    }

    /// <summary>
    /// Returns whichever value is present when the other is null, and null only when both are.
    /// </summary>
    private static DateTimeOffset? EarlierDate(DateTimeOffset? left, DateTimeOffset? right)
    {
        if (left is null)
            return right;

        if (right is null)
            return left;

        return left <= right ? left : right;
    }

    /// <summary>
    /// Accepts 16 to 64 hex digits after trimming, in either letter case; hyphens and other
    /// characters fail.
    /// </summary>
    private static bool LooksLikeTrialId(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.Trim() is { Length: >= 16 and <= 64 } trial
           && trial.All(static character => character is >= '0' and <= '9'
               || character is >= 'a' and <= 'f'
               || character is >= 'A' and <= 'F');

    /// <summary>
    /// Collects keys in this order: the environment variable (inline PEM or path), the data
    /// directory file, the application directory file, then every *.public.pem file in its licenses
    /// folder. Missing sources are skipped. Duplicates are removed by exact text, keeping first
    /// occurrence order.
    /// </summary>
    private static IReadOnlyList<string> LoadLicenseSignaturePublicKeysPem(string dataDirectory)
    {
        var keys = new List<string>();
        AddLicensePublicKey(keys, Environment.GetEnvironmentVariable(LicensePublicKeyEnvironmentVariable));
        foreach (var path in new[]
        {
            Path.Combine(dataDirectory, "license-public-key.pem"),
            Path.Combine(AppContext.BaseDirectory, "license-public-key.pem")
        })
            AddLicensePublicKey(keys, path);

        var licenseDirectory = Path.Combine(AppContext.BaseDirectory, "licenses");
        if (Directory.Exists(licenseDirectory))
        {
            foreach (var path in Directory.EnumerateFiles(licenseDirectory, "*.public.pem"))
                AddLicensePublicKey(keys, path);
        }

        return keys.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Text containing the PEM marker is added directly. Anything else is treated as a file path,
    /// and a file without the marker is ignored. Read errors on an existing file propagate.
    /// </summary>
    private static void AddLicensePublicKey(List<string> keys, string? valueOrPath)
    {
        if (string.IsNullOrWhiteSpace(valueOrPath))
            return;

        var trimmed = valueOrPath.Trim();
        if (trimmed.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal))
        {
            keys.Add(trimmed);
            return;
        }

        if (File.Exists(trimmed))
        {
            var pem = File.ReadAllText(trimmed, Encoding.UTF8).Trim();
            if (pem.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal))
                keys.Add(pem);
        }
    }

    /// <summary>
    /// Case-insensitive match against three accepted spellings. Null and every other value,
    /// including "on", give false.
    /// </summary>
    private static bool IsTruthy(string? value)
        => string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
}
