/*
 * Runs runtime-level jobs against real local data. It covers the privacy, rules and audit exports,
 * and deleting the local index while rules and settings survive. It checks that an http catalog
 * URL comes back as https, and that licence calls are validated before any server is contacted,
 * then refused by a local HTTP server script. It also checks that the folder monitor collapses
 * repeated writes into one queued job. The licence test points the runtime at that server through
 * an environment variable, and a finally block clears the variable and kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Licensing;
using PaperPilot.Core.Safety;
using PaperPilot.Worker.Monitoring;

namespace PaperPilot.Tests;

public sealed class RuntimeJobTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task ReportsExportsAndIndexDeletionReflectTheLocalData()
    {
        var runtime = await _temp.RuntimeAsync();
        var inbox = LocalPath.From(Path.Combine(_temp.Root, "inbox"));
        await runtime.WatchedFolderStore.SaveAsync(new WatchedFolder(Guid.NewGuid(), inbox, false, true), default);
        await runtime.ApprovedRootStore.SaveAsync(new ApprovedRoot(Guid.NewGuid(), LocalPath.From(Path.Combine(_temp.Root, "archive")), "Archive"), default);
        _temp.Write("inbox/bill.txt", "Northwind Energy\nInvoice no: INV-7");
        await runtime.FolderProcessor.EnqueueNewFilesAsync(default);
        var id = (await runtime.FolderProcessor.ProcessQueueAsync("test", default)).Single().DocumentId!.Value;
        await runtime.ReviewActions.CreateRuleFromDocumentAsync(id, default);

        var report = await File.ReadAllTextAsync(await runtime.ExportPrivacyReportAsync(default));
        // Each fragment must appear somewhere in the report: edition, licence state, model
        // backend, OCR backend and status, the watched inbox marked enabled, and the archive
        // root's name.
        foreach (var line in new[] { "Edition: Personal", "License status: Not activated", "Model backend: Rules-Only", "OCR backend: Tesseract", "OCR status: Available", $"- {inbox} enabled", "archive" })
            Assert.Contains(line, report);
        // The rule created from the invoice appears in the rules export under a name built from
        // class and organisation, and its creation appears in the audit export.
        Assert.Contains("Invoice from Northwind Energy", await File.ReadAllTextAsync(await runtime.ExportRulesAsync(default)));
        Assert.Contains("RuleCreated", await File.ReadAllTextAsync(await runtime.ExportAuditAsync(default)));

        // Deletion clears search hits, the review queue, extracted text and analyses. It keeps the
        // one rule, and processing.mode still reads review.
        await runtime.DeleteLocalIndexAsync(default);
        Assert.Empty(await runtime.SearchReader.SearchAsync("northwind", 20, default));
        Assert.Empty(await runtime.ReviewQueueReader.ListAwaitingReviewAsync(default));
        Assert.Null(await runtime.TextStore.GetAsync(id, default));
        Assert.Null(await runtime.AnalysisStore.GetAsync(id, default));
        Assert.Single(await runtime.RuleStore.ListAsync(default));
        Assert.Equal("review", await runtime.SettingStore.GetAsync("processing.mode", default));

        // A plain http catalog URL saved in settings is not returned as it is; the getter yields
        // an https URL.
        await runtime.SettingStore.SaveAsync("model.pack_catalog_url", "http://catalog.test/packs", default);
        Assert.StartsWith("https://", await runtime.GetModelPackCatalogUrlAsync(default));
    }

    [Fact]
    public async Task LicenceCallsAreCheckedFirstAndRefusedByTheStandIn()
    {
        var runtime = await _temp.RuntimeAsync();
        // A blank key, an email like "nobody" and a short password each fail with a fixed status.
        // No licence server has been started at this point.
        Assert.Equal("License key is required.", (await runtime.ActivateSolbeviaLicenseKeyAsync(" ", default)).Status);
        Assert.Equal("Account email is required.", (await runtime.StartSolbeviaAccountTrialAsync("nobody", "long enough password", false, default)).Status);
        Assert.Equal("Account password is required.", (await runtime.StartSolbeviaAccountTrialAsync("a@b.test", "short", true, default)).Status);

        // Binding to port 0 lets the OS pick a free loopback port. The listener stops at once so
        // the script can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Process.Start runs the C# script under stubs/ with the port as its only argument.
        using var stub = Process.Start(TempFolder.RepositoryFile("stubs/license-api.cs"), port.ToString());
        try
        {
            using var http = new HttpClient();
            // Polls every half second until the server answers. After 240 failed tries (about two
            // minutes) the filter lets the exception escape, failing the test.
            for (var tries = 0; ; tries++)
                try { await http.GetAsync($"http://127.0.0.1:{port}/"); break; }
                catch (HttpRequestException) when (tries < 240) { await Task.Delay(500); }
            // Points the licence calls at the local server. The finally block clears the variable
            // so later tests do not see it.
            Environment.SetEnvironmentVariable("PAPERPILOT_LICENSE_API_URL", $"http://127.0.0.1:{port}");

            var key = await runtime.ActivateSolbeviaLicenseKeyAsync("KEY-1", default);
            var trial = await runtime.StartSolbeviaAccountTrialAsync("a@b.test", "long enough password", false, default);
            var pro = await runtime.RequestTemporaryProTrialAsync("a@b.test", "KEY-1", default);
            // All three calls fail with the server's refusal text as their first error, and
            // afterwards no licence source is stored.
            foreach (var (success, errors) in new[] { (key.Success, key.Errors), (trial.Success, trial.Errors), (pro.Success, pro.Errors) })
            {
                Assert.False(success);
                Assert.Contains("stand-in licence server refuses", errors[0]);
            }

            Assert.Equal(LocalLicenseSource.None, (await runtime.EditionService.GetLicenseAsync(default)).Source);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PAPERPILOT_LICENSE_API_URL", null);
            stub.Kill(true);
        }
    }

    [Fact]
    public async Task FolderMonitorTurnsABurstOfWritesIntoOneJob()
    {
        var runtime = await _temp.RuntimeAsync();
        var inbox = Directory.CreateDirectory(Path.Combine(_temp.Root, "inbox")).FullName;
        // The one-second span is what groups the five quick appends below into a single job.
        using var monitor = new FolderMonitor(runtime.Queue, TimeSpan.FromSeconds(1));
        monitor.Start([WatchedFolderOptions.CreateDefault(LocalPath.From(inbox), false)], default);
        var path = Path.Combine(inbox, "scan.pdf");
        for (var i = 0; i < 5; i++)
            await File.AppendAllTextAsync(path, "%PDF");

        // Polls up to 40 times at 250 ms (about ten seconds) for the job to appear.
        var job = await runtime.Queue.LeaseNextAsync("test", TimeSpan.FromMinutes(1), default);
        for (var tries = 0; job is null && tries < 40; tries++)
        {
            await Task.Delay(250);
            job = await runtime.Queue.LeaseNextAsync("test", TimeSpan.FromMinutes(1), default);
        }

        Assert.Equal(path, job?.Path.FullPath);
        // After a further two seconds, past the one-second span, no second job is queued, so the
        // burst produced exactly one.
        await Task.Delay(2000);
        Assert.Null(await runtime.Queue.LeaseNextAsync("test", TimeSpan.FromMinutes(1), default));
    }
}
