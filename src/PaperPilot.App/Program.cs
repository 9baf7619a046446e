/*
 * Parses one command from the arguments, runs it against a single PaperPilotRuntime and turns the
 * outcome into an exit code. Main builds and initializes the runtime, then hands the arguments to
 * RunAsync. It maps parse and lookup exceptions to exit codes 2 and 1, and unloads the inference
 * engine in a finally block. RunAsync dispatches on the command word plus an optional second word.
 * Small helpers parse key=value options, build rules, print processing results and write status
 * lines. Ctrl+C cancels one shared token, which is what ends the watch loop.
 */
using PaperPilot.App.Runtime;
using PaperPilot.Application.Processing;
using PaperPilot.Contracts.Analysis;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Licensing;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;
using PaperPilot.Worker.Monitoring;

namespace PaperPilot.App;

/// <summary>
/// The command line over PaperPilotRuntime: one command a run. Exit code 0 on success, 1 when a
/// result fails, 2 on bad usage.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed after the message of every usage error, and on its own when no arguments are given.
    /// </summary>
    private const string Usage = """
        usage: paperpilot <command>
          folders | folders add <path> [recursive] | folders enable|disable <id>
          roots | roots add <path> [name]
          process | watch | review | approve <doc-id> [file-name] | ignore <doc-id> | undo <doc-id>
          rules | rules add name=… priority=… class=… org=… org-match=contains service-address=… category=… template=… auto=true
          rules enable|disable|delete <id> | rules learn <doc-id> | rules export
          search <text> | audit | audit export | privacy-report | delete-index
          capture <file> <original-name> <sha256> <document-type> <destination-hint> [text-file]
          settings <key> [value]
          model | model set key=value… (server model id profile context gpu enabled runtime backend gpu-layers)
          model validate|load|unload|self-test
          packs url [url] | packs catalog|install [url] [key=…] [gpu=false]
          license | license activate-file <file> | license activate-key <key> | license trial <email> <password> [create]
          license request-pro <email> <key> | license dev-edition <edition>
        """;

    public static async Task<int> Main(string[] args)
    {
        // With no arguments, nothing else runs: the runtime and its database are never created.
        if (args.Length == 0)
            return Fail(Usage, 2);

        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so cancellation flows through the
        // token and the finally block still unloads the model.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        var runtime = new PaperPilotRuntime(PaperPilotRuntime.DefaultDatabasePath());
        // Initialization runs before the try block, so its exceptions are not mapped to exit codes
        // and the unload in finally does not run for them.
        await runtime.InitializeAsync(stop.Token);
        try
        {
            return await RunAsync(runtime, args, stop.Token);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException or ArgumentException or UsageException)
        {
            // These come from argument handling. A missing positional argument throws
            // IndexOutOfRangeException, a bad Guid, number or boolean throws FormatException, and
            // a bad enum name or a duplicate option key throws ArgumentException. All of them
            // print the usage text and exit with 2.
            return Fail($"{ex.Message}\n{Usage}", 2);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Failures from the runtime and the file system, such as an unknown id or an
            // unreadable file, report only the message and exit with 1.
            return Fail(ex.Message, 1);
        }
        finally
        {
            // CancellationToken.None is used because the shared token may already be cancelled
            // after Ctrl+C, and the unload must still run.
            await runtime.InferenceEngine.UnloadAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Thrown for an unknown command, sub-command or option key, and for an option without '=';
    /// Main treats it as a usage error.
    /// </summary>
    private sealed class UsageException() : Exception("Unknown command or option.");

    /// <summary>
    /// The switch matches on the command word and the second argument, which is null when only one
    /// argument was given. A (word, null) case therefore needs exactly one argument, so "folders
    /// xyz" falls through to the default case. Cases with "not null" treat the second argument as
    /// the operand, for example a document id.
    /// </summary>
    private static async Task<int> RunAsync(PaperPilotRuntime runtime, string[] args, CancellationToken ct)
    {
        // Reads a Guid lazily from the given position, so a bad value raises FormatException and a
        // missing one raises IndexOutOfRangeException only when the case actually uses it.
        Guid Id(int index) => Guid.Parse(args[index]);
        var sub = args.ElementAtOrDefault(1);
        switch (args[0], sub)
        {
            case ("folders", null):
                foreach (var folder in await runtime.WatchedFolderStore.ListAsync(ct))
                    Console.WriteLine($"{folder.Id} {(folder.Enabled ? "enabled " : "disabled")} {(folder.Recursive ? "recursive" : "top-level")} {folder.Path}");
                return 0;
            case ("folders", "add"):
                // The folder is recursive only when the fourth argument is exactly "recursive";
                // anything else or nothing gives a top-level folder. New folders start enabled.
                var watched = new WatchedFolder(Guid.NewGuid(), LocalPath.From(args[2]), args.ElementAtOrDefault(3) == "recursive", true);
                await runtime.WatchedFolderStore.SaveAsync(watched, ct);
                return Done($"Watching {watched.Path} ({watched.Id}).");
            case ("folders", "enable" or "disable"):
                await runtime.WatchedFolderStore.SetEnabledAsync(Id(2), sub == "enable", ct);
                // Appending "d" to the sub-command yields "enabled" or "disabled".
                return Done($"Folder {sub}d.");
            case ("roots", null):
                foreach (var root in await runtime.ApprovedRootStore.ListAsync(ct))
                    Console.WriteLine($"{root.Id} {root.DisplayName}: {root.Path}");
                return 0;
            case ("roots", "add"):
                // Without a name argument, the display name is the last path segment after
                // trailing separators are removed, so "/data/Tax/" becomes "Tax".
                var approved = new ApprovedRoot(Guid.NewGuid(), LocalPath.From(args[2]), args.ElementAtOrDefault(3) ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(LocalPath.From(args[2]).FullPath)));
                await runtime.ApprovedRootStore.SaveAsync(approved, ct);
                // Reloading after the save makes the runtime see the new root in the same run.
                await runtime.ReloadApprovedRootsAsync(ct);
                return Done($"Approved root {approved.DisplayName}: {approved.Path} ({approved.Id}).");
            case ("process", null):
                // The model loads first, when it is enabled, so that queued files can use it. Then
                // new files are queued and the whole queue is processed once.
                await LoadEnabledModelAsync(runtime, ct);
                Console.WriteLine($"{await runtime.FolderProcessor.EnqueueNewFilesAsync(ct)} new file(s) queued.");
                await PrintAsync(runtime, await runtime.FolderProcessor.ProcessQueueAsync("paperpilot-cli", ct), ct);
                return 0;
            case ("watch", null):
                return await WatchAsync(runtime, ct);
            case ("review", null):
                foreach (var item in await runtime.ReviewQueueReader.ListAwaitingReviewAsync(ct))
                    Console.WriteLine($"{item.DocumentId} {item.CurrentFilename}: {item.DocumentClass} {item.Organization} {item.DocumentDate} {item.Total} {item.Currency}"
                        + $"{(item.SensitiveFlag ? " [sensitive]" : "")} -> {item.SuggestedDestinationPath ?? item.SuggestedFilename} (confidence {item.ApplicationConfidence:0.00})");
                return 0;
            case ("approve", not null):
                // The optional third argument overrides the file name. On success the result is
                // assumed to carry an Action whose NewPath is printed.
                var filed = await runtime.ReviewActions.ApproveAsync(Id(1), args.ElementAtOrDefault(2), ct);
                return filed.Success ? Done($"Filed to {filed.Action!.NewPath}.") : Fail($"{filed.ErrorCode}: {filed.ErrorMessage}", 1);
            case ("ignore", not null):
                await runtime.ReviewActions.IgnoreAsync(Id(1), ct);
                return Done("Ignored.");
            case ("undo", not null):
                var undone = await runtime.ReviewActions.UndoLastActionAsync(Id(1), ct);
                return undone.Success ? Done($"Moved back to {undone.Action!.NewPath}.") : Fail($"{undone.ErrorCode}: {undone.ErrorMessage}", 1);
            case ("rules", null):
                foreach (var rule in await runtime.RuleStore.ListAsync(ct))
                    Console.WriteLine($"{rule.Id} priority {rule.Priority} {(rule.Enabled ? "enabled " : "disabled")} {rule.Name}: matched {rule.MatchCount}x{(rule.Actions.EligibleForAutomaticAction ? ", automatic" : "")}");
                return 0;
            case ("rules", "add"):
                // Everything after "rules add" must be key=value pairs; NewRule rejects keys it
                // does not know.
                var added = NewRule(Options(args, 2));
                await runtime.RuleStore.SaveAsync(added, ct);
                return Done($"Rule {added.Name} added ({added.Id}).");
            case ("rules", "enable" or "disable"):
                await runtime.RuleStore.SetEnabledAsync(Id(2), sub == "enable", ct);
                return Done($"Rule {sub}d.");
            case ("rules", "delete"):
                await runtime.RuleStore.DeleteAsync(Id(2), ct);
                return Done("Rule deleted.");
            case ("rules", "learn"):
                var learnt = await runtime.ReviewActions.CreateRuleFromDocumentAsync(Id(2), ct);
                return Done($"Rule {learnt.Name} added ({learnt.Id}).");
            case ("rules", "export"):
                return Done($"Rules exported to {await runtime.ExportRulesAsync(ct)}");
            case ("search", not null):
                // All words after "search" form a single query, and at most 20 hits are printed.
                foreach (var hit in await runtime.SearchReader.SearchAsync(string.Join(' ', args[1..]), 20, ct))
                    Console.WriteLine($"{hit.DocumentId} {hit.CurrentPath} {hit.DocumentClass} {hit.Organization} {hit.DocumentDate}\n    {hit.Snippet}");
                return 0;
            case ("audit", null):
                // Shows the 50 most recent audit entries, with the severity padded to 11
                // characters so the columns line up.
                foreach (var entry in await runtime.AuditReader.ListRecentAsync(50, ct))
                    Console.WriteLine($"{entry.Timestamp:u} {entry.Severity,-11} {entry.EventType}: {entry.Message}");
                return 0;
            case ("audit", "export"):
                return Done($"Audit log exported to {await runtime.ExportAuditAsync(ct)}");
            case ("privacy-report", null):
                var report = await runtime.ExportPrivacyReportAsync(ct);
                // The report is written to a file first; its text is echoed and then the path is
                // printed.
                Console.Write(await File.ReadAllTextAsync(report, ct));
                return Done($"Saved to {report}");
            case ("delete-index", null):
                await runtime.DeleteLocalIndexAsync(ct);
                return Done("Local index deleted; settings, rules, folders and roots are kept.");
            case ("capture", not null):
                // Arguments 1 to 5 are required in order. An optional sixth names a text file
                // whose contents go in as the document text; without it, null is passed.
                var text = args.Length > 6 ? await File.ReadAllTextAsync(args[6], ct) : null;
                var capture = await runtime.IngestMobileCaptureFileAsync(args[1], args[2], args[3], args[4], args[5], text, ct);
                return Done($"{capture.Status} Document {capture.DocumentId}, job {capture.JobId}: {capture.FinalState}.");
            case ("settings", not null):
                // With a value, the setting is saved first, so the line printed next shows what
                // was just stored.
                if (args.Length > 2)
                    await runtime.SettingStore.SaveAsync(args[1], args[2], ct);
                return Done($"{args[1]} = {await runtime.SettingStore.GetAsync(args[1], ct) ?? "(not set)"}");
            case ("model", null):
                var model = await runtime.GetLocalModelConfigurationAsync(ct);
                // Prints every public property of the configuration by reflection, so new
                // properties appear without changes here.
                return Done(string.Join('\n', model.GetType().GetProperties().Select(p => $"{p.Name}: {p.GetValue(model)}")));
            case ("model", "set"):
                var configuration = await runtime.GetLocalModelConfigurationAsync(ct);
                // Each pair replaces one property of the immutable record in turn. The record is
                // saved only after every pair has parsed, so one bad value or unknown key saves
                // nothing. Relative paths are resolved against the current directory. A duplicate
                // key fails earlier, in Options.
                foreach (var (key, value) in Options(args, 2))
                    configuration = key switch
                    {
                        "server" => configuration with { LlamaServerPath = Path.GetFullPath(value) },
                        "model" => configuration with { ModelPath = Path.GetFullPath(value) },
                        "id" => configuration with { ModelId = value },
                        "profile" => configuration with { HardwareProfile = Enum.Parse<HardwareProfile>(value, true) },
                        "context" => configuration with { MaxContextTokens = int.Parse(value) },
                        "gpu" => configuration with { AllowGpuAcceleration = bool.Parse(value) },
                        "enabled" => configuration with { Enabled = bool.Parse(value) },
                        "runtime" => configuration with { RuntimeId = value },
                        "backend" => configuration with { RuntimeBackend = Enum.Parse<LocalModelRuntimeBackend>(value, true) },
                        "gpu-layers" => configuration with { GpuLayerCount = int.Parse(value) },
                        _ => throw new UsageException(),
                    };
                await runtime.SaveLocalModelConfigurationAsync(configuration, ct);
                return Done("Model settings saved.");
            case ("model", "validate" or "load"):
                // "load" validates and loads the model; "validate" only checks the saved
                // configuration.
                var validation = sub == "load" ? await runtime.LoadConfiguredModelAsync(ct) : await runtime.ValidateLocalModelConfigurationAsync(ct);
                return Result(validation.Valid, validation.Status, validation.Errors);
            case ("model", "unload"):
                await runtime.UnloadModelAsync(ct);
                return Done("Model unloaded; processing uses rules only.");
            case ("model", "self-test"):
                // The self-test asks whichever engine is current, so an enabled model is loaded
                // first.
                await LoadEnabledModelAsync(runtime, ct);
                var selfTest = await runtime.RunLocalModelSelfTestAsync(ct);
                return Result(selfTest.Success, selfTest.Status, selfTest.Errors);
            case ("packs", "url"):
                // With a URL argument, the new catalog URL is saved before the current one is
                // printed.
                if (args.Length > 2)
                    await runtime.SaveModelPackCatalogUrlAsync(args[2], ct);
                return Done(await runtime.GetModelPackCatalogUrlAsync(ct));
            case ("packs", "catalog" or "install"):
                // The arguments after the sub-command are split into key= and gpu= options and at
                // most one URL. For "packs install gpu=false", the URL comes from settings and GPU
                // use is off. GPU use is allowed unless gpu= says otherwise.
                var options = Options(args[2..].Where(arg => arg.StartsWith("key=") || arg.StartsWith("gpu=")).ToArray(), 0);
                var url = args[2..].FirstOrDefault(arg => !arg.StartsWith("key=") && !arg.StartsWith("gpu=")) ?? await runtime.GetModelPackCatalogUrlAsync(ct);
                var allowGpu = !options.TryGetValue("gpu", out var gpu) || bool.Parse(gpu);
                if (sub == "catalog")
                {
                    var catalog = await runtime.FetchModelPackCatalogAsync(url, options.GetValueOrDefault("key"), allowGpu, ct);
                    // Packs are printed before the status, so whatever packs the catalog returned
                    // are shown even when it reports failure.
                    foreach (var pack in catalog.Packs)
                        Console.WriteLine($"{pack.PackId} {pack.Name} {pack.Version} {pack.SizeBytes} bytes{(pack.RequiresGpu ? " (GPU)" : "")}");
                    return Result(catalog.Success, catalog.Status, catalog.Errors);
                }

                var install = await runtime.InstallModelPackFromCatalogAsync(url, options.GetValueOrDefault("key"), allowGpu, ct);
                return Result(install.Success, $"{install.Status} {install.ManifestPath}", install.Errors);
            case ("license", null):
                var license = await runtime.EditionService.GetLicenseAsync(ct);
                var capabilities = await runtime.EditionService.GetCapabilitiesAsync(ct);
                return Done($"Edition: {license.Edition}\nSource: {license.Source}\nStatus: {license.Status}\nLicense ID: {license.LicenseId ?? "(none)"}\n"
                    + $"Expires: {license.ExpiresAt?.ToString("u") ?? "(never)"}\nLocal model packs: {capabilities.LocalModelPacks}\nAutomatic processing: {capabilities.AutomaticProcessing}");
            case ("license", "activate-file"):
                var signed = await runtime.EditionService.ActivateSignedLicenseAsync(await File.ReadAllTextAsync(args[2], ct), ct);
                return Result(signed.Success, $"{signed.Status} Edition: {signed.License.Edition}.", signed.Errors);
            case ("license", "activate-key" or "trial"):
                // For "trial", the arguments are the email, an optional password, and a fourth
                // argument that must be "create" to set the create flag. For "activate-key", a
                // missing key is passed on as null rather than rejected.
                var online = sub == "trial"
                    ? await runtime.StartSolbeviaAccountTrialAsync(args[2], args.ElementAtOrDefault(3), args.ElementAtOrDefault(4) == "create", ct)
                    : await runtime.ActivateSolbeviaLicenseKeyAsync(args.ElementAtOrDefault(2), ct);
                return Result(online.Success, $"{online.Status} Edition: {online.License.Edition}.", online.Errors);
            case ("license", "request-pro"):
                var request = await runtime.RequestTemporaryProTrialAsync(args[2], args[3], ct);
                return Result(request.Success, $"{request.Status} {request.RequestId}", request.Errors);
            case ("license", "dev-edition"):
                // The edition name is parsed case-insensitively; an unknown name raises
                // ArgumentException and is reported as a usage error.
                await runtime.EditionService.SetDevelopmentEditionAsync(Enum.Parse<PaperPilotEdition>(args[2], true), ct);
                return Done($"Development edition set to {args[2]}.");
            default:
                throw new UsageException();
        }
    }

    /// <summary>
    /// Queues the files already waiting, then starts a monitor that adds new files to
    /// runtime.Queue. The queue is drained every two seconds until the token is cancelled. The
    /// enabled folders are read once at the start, so later changes to the folder list take effect
    /// only on the next watch run.
    /// </summary>
    private static async Task<int> WatchAsync(PaperPilotRuntime runtime, CancellationToken ct)
    {
        await LoadEnabledModelAsync(runtime, ct);
        await runtime.FolderProcessor.EnqueueNewFilesAsync(ct);
        using var monitor = new FolderMonitor(runtime.Queue);
        var folders = (await runtime.WatchedFolderStore.ListAsync(ct)).Where(folder => folder.Enabled).ToArray();
        monitor.Start(folders.Select(folder => WatchedFolderOptions.CreateDefault(folder.Path, folder.Recursive)), ct);
        Console.WriteLine($"Watching {folders.Length} folder(s); Ctrl+C stops.");
        try
        {
            while (true)
            {
                await PrintAsync(runtime, await runtime.FolderProcessor.ProcessQueueAsync("paperpilot-watch", ct), ct);
                // Ctrl+C cancels either this delay or the processing call; the
                // OperationCanceledException ends the loop with exit code 0.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
        catch (OperationCanceledException)
        {
            return Done("Stopped.");
        }
    }

    /// <summary>
    /// A configured model that fails to load is reported; processing then goes on with rules only.
    /// </summary>
    private static async Task LoadEnabledModelAsync(PaperPilotRuntime runtime, CancellationToken ct)
    {
        // When the model is disabled, nothing is loaded and nothing is printed.
        if (!(await runtime.GetLocalModelConfigurationAsync(ct)).Enabled)
            return;
        var loaded = await runtime.LoadConfiguredModelAsync(ct);
        Console.WriteLine(loaded.Valid ? "Local model loaded." : $"{loaded.Status} Using rules only: {string.Join(" ", loaded.Errors)}");
    }

    private static async Task PrintAsync(PaperPilotRuntime runtime, IReadOnlyList<DocumentProcessingResult> results, CancellationToken ct)
    {
        foreach (var result in results)
        {
            // A result with a document id is labelled by looking up that document's current path;
            // a result without one is labelled by its job id.
            var name = result.DocumentId is { } id ? (await runtime.DocumentStore.GetAsync(id, ct)).CurrentPath.FullPath : $"job {result.JobId}";
            Console.WriteLine($"{result.FinalState,-14} {result.DocumentId} {name}\n    {result.Message}");
        }
    }

    private static UserRule NewRule(Dictionary<string, string> options)
    {
        string? Get(string key) => options.GetValueOrDefault(key);
        RuleStringMatchKind Match(string key) => Get(key) is { } kind ? Enum.Parse<RuleStringMatchKind>(kind, true) : RuleStringMatchKind.Equals;
        // Any key outside this list fails the whole command, so a misspelled key cannot be
        // silently ignored.
        if (options.Keys.Except(["name", "priority", "class", "org", "org-match", "service-address", "category", "template", "auto"]).Any())
            throw new UsageException();
        var now = DateTimeOffset.UtcNow;
        // Defaults: the name "Rule", priority 100, exact organization matching, automatic action
        // off. Service-address matching is always exact here.
        return new UserRule(
            Guid.NewGuid(), Get("name") ?? "Rule", int.Parse(Get("priority") ?? "100"), true,
            new RuleCondition(Get("class") is { } type ? Enum.Parse<DocumentClass>(type, true) : null, Get("org"), Match("org-match"), Get("service-address"), RuleStringMatchKind.Equals),
            new RuleAction(Get("category"), Get("template"), bool.Parse(Get("auto") ?? "false")), true, now, now, null, 0);
    }

    /// <summary>
    /// Each argument is split at its first '=' only, so "template={date}=x" gives the key
    /// "template" and the value "{date}=x". An argument without '=' raises UsageException, and a
    /// repeated key makes ToDictionary throw ArgumentException.
    /// </summary>
    private static Dictionary<string, string> Options(string[] args, int from) =>
        args[from..].Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length == 2 ? pair[1] : throw new UsageException());

    private static int Result(bool success, string status, IReadOnlyList<string> errors)
    {
        // The status line comes first, then each error. All lines go to standard output on success
        // and to standard error on failure.
        foreach (var line in errors.Prepend(status))
            (success ? Console.Out : Console.Error).WriteLine(line);
        return success ? 0 : 1;
    }

    private static int Done(string message)
    {
        Console.WriteLine(message);
        return 0;
    }

    private static int Fail(string message, int exitCode)
    {
        Console.Error.WriteLine(message);
        return exitCode;
    }
}
