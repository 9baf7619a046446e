/*
 * Drives the whole runtime through a watched inbox and an approved archive root, both under the
 * temp folder. Each pass enqueues new files and processes them. The results are then checked in
 * the review queue, search index, document store, analysis store and audit log. Cases covered:
 * classification with duplicate and unsupported files; approval with undo; ignore, and a learned
 * rule matching a later file; a mobile capture whose supplied text is kept; refused automatic
 * filing; and a job failed by an unreadable rule row.
 */
using PaperPilot.App.Runtime;
using PaperPilot.Application.Processing;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;
using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

public sealed class ProcessingJobTests : IDisposable
{
    /// <summary>
    /// Sample invoice whose organisation, reference, date and total reappear in the expected review
    /// fields and suggested filename.
    /// </summary>
    private const string Invoice = "Northwind Energy\nInvoice no: INV-7\nDate: 2026-03-05\nTotal: 84.20 EUR";
    private readonly TempFolder _temp = new();

    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so each test gets and
    /// deletes its own folder.
    /// </summary>
    public void Dispose() => _temp.Dispose();

    private async Task<PaperPilotRuntime> RuntimeAsync()
    {
        var runtime = await _temp.RuntimeAsync();
        await runtime.WatchedFolderStore.SaveAsync(new WatchedFolder(Guid.NewGuid(), LocalPath.From(Path.Combine(_temp.Root, "inbox")), true, true), default);
        await runtime.ApprovedRootStore.SaveAsync(new ApprovedRoot(Guid.NewGuid(), LocalPath.From(Path.Combine(_temp.Root, "archive")), "Archive"), default);
        // Reloads the runtime's approved roots after saving the archive root to the store.
        await runtime.ReloadApprovedRootsAsync(default);
        return runtime;
    }

    /// <summary>
    /// One full pass: scans the watched folders for new files, then drains the queue under the
    /// worker name "test" and returns one result per processed job.
    /// </summary>
    private static async Task<IReadOnlyList<DocumentProcessingResult>> ProcessAsync(PaperPilotRuntime runtime)
    {
        await runtime.FolderProcessor.EnqueueNewFilesAsync(default);
        return await runtime.FolderProcessor.ProcessQueueAsync("test", default);
    }

    [Fact]
    public async Task WatchedFolderInvoiceAwaitsReviewWhileUnknownAndDuplicateFilesAreSetAside()
    {
        var runtime = await RuntimeAsync();
        // Four inputs: the invoice, the same text in a subfolder, an unsupported .bin file, and a
        // PDF with a text layer.
        _temp.Write("inbox/bill.txt", Invoice);
        _temp.Write("inbox/old/copy.txt", Invoice);
        _temp.Write("inbox/data.bin", "?");
        TextExtractionTests.WritePdf(_temp.Write("inbox/report.pdf", ""), "Quarterly report with findings");

        var states = (await ProcessAsync(runtime)).Select(result => result.FinalState).Order();
        // Order sorts by enum value. Two documents await review, one invoice copy is a Duplicate,
        // and the .bin file is Ignored.
        Assert.Equal([ProcessingJobState.AwaitingReview, ProcessingJobState.AwaitingReview, ProcessingJobState.Duplicate, ProcessingJobState.Ignored], states);
        var review = await runtime.ReviewQueueReader.ListAwaitingReviewAsync(default);
        Assert.Equal(2, review.Count);
        Assert.Equal(DocumentClass.Report, review.Single(item => item.CurrentFilename == "report.pdf").DocumentClass);
        var invoice = review.Single(item => item.DocumentClass == DocumentClass.Invoice);
        // The suggested name is built from the date, the organisation and the class, keeping the
        // .txt extension. The destination is archive/<class>/<name>.
        Assert.Equal(("Northwind Energy", 84.20m, "INV-7", "2026-03-05 Northwind Energy Invoice.txt"), (invoice.Organization, invoice.Total, invoice.ReferenceNumber, invoice.SuggestedFilename));
        Assert.Equal(Path.Combine(_temp.Root, "archive", "Invoice", invoice.SuggestedFilename!), invoice.SuggestedDestinationPath);
        Assert.Equal(invoice.DocumentId, Assert.Single(await runtime.SearchReader.SearchAsync("northwind", 20, default)).DocumentId);
    }

    [Fact]
    public async Task ReviewActionsFileUndoIgnoreAndLearnARule()
    {
        var runtime = await RuntimeAsync();
        var source = _temp.Write("inbox/bill.txt", Invoice);
        // There is only one file, so exactly one result; its DocumentId is the document the review
        // actions below work on.
        var id = (await ProcessAsync(runtime)).Single().DocumentId!.Value;

        // Approving with a null second argument moves the file to the suggested archive path, and
        // the document becomes Organized at the action's new path.
        var approved = await runtime.ReviewActions.ApproveAsync(id, null, default);
        Assert.True(approved.Success, approved.ErrorMessage);
        Assert.Equal((DocumentStatus.Organized, approved.Action!.NewPath), ((await runtime.DocumentStore.GetAsync(id, default)).Status, (await runtime.DocumentStore.GetAsync(id, default)).CurrentPath));
        Assert.True(File.Exists(Path.Combine(_temp.Root, "archive", "Invoice", "2026-03-05 Northwind Energy Invoice.txt")));
        // The first undo brings the file back to the inbox path. A second undo on the same
        // document fails.
        Assert.True((await runtime.ReviewActions.UndoLastActionAsync(id, default)).Success);
        Assert.True(File.Exists(source));
        Assert.False((await runtime.ReviewActions.UndoLastActionAsync(id, default)).Success);

        // The rule is created from this document before it is ignored. A later invoice that
        // differs only in its reference number is matched by that rule.
        var rule = await runtime.ReviewActions.CreateRuleFromDocumentAsync(id, default);
        await runtime.ReviewActions.IgnoreAsync(id, default);
        Assert.Equal(DocumentStatus.Ignored, (await runtime.DocumentStore.GetAsync(id, default)).Status);
        _temp.Write("inbox/next.txt", Invoice.Replace("INV-7", "INV-8"));
        var next = (await ProcessAsync(runtime)).Single();
        Assert.Equal(rule.Id, (await runtime.AnalysisStore.GetAsync(next.DocumentId!.Value, default))!.MatchedRuleId);
    }

    [Fact]
    public async Task MobileCaptureUsesThePhoneText()
    {
        var runtime = await RuntimeAsync();
        // The file on disk holds only "unreadable". The invoice text passed with the capture is
        // what the text store keeps, and it leads the document to await review.
        var capture = await runtime.IngestMobileCaptureFileAsync(_temp.Write("phone/scan.txt", "unreadable"), "scan.jpg", "x", "Invoice", "", Invoice, default);
        Assert.Equal(ProcessingJobState.AwaitingReview, capture.FinalState);
        Assert.Equal(Invoice, (await runtime.TextStore.GetAsync(capture.DocumentId!.Value, default))!.FullText);
    }

    [Fact]
    public async Task AutomaticFilingIsRefusedInReviewModeAndForPersonal()
    {
        var runtime = await RuntimeAsync();
        var now = DateTimeOffset.UtcNow;
        // Saves an enabled rule for invoices, so both files below match it.
        await runtime.RuleStore.SaveAsync(new UserRule(Guid.NewGuid(), "Energy", 1, true, new RuleCondition(DocumentClass.Invoice, null, default, null, default),
            new RuleAction("Energy", null, true), true, now, now, null, 0), default);
        _temp.Write("inbox/a.txt", Invoice);
        Assert.Contains("not automatic", (await ProcessAsync(runtime)).Single().Message);
        // Switching processing.mode to automatic moves the refusal to the edition check. Personal
        // still leaves the job awaiting review, with a message naming Pro or Business.
        await runtime.SettingStore.SaveAsync("processing.mode", "automatic", default);
        // The extra line changes the text, so this file is processed as a new document rather than
        // a duplicate of the first.
        _temp.Write("inbox/b.txt", Invoice + "\nAmount due 2026-04-01");
        var refused = (await ProcessAsync(runtime)).Single();
        Assert.Equal(ProcessingJobState.AwaitingReview, refused.FinalState);
        Assert.Contains("Pro or Business", refused.Message);
    }

    [Fact]
    public async Task AThrowingStepFailsTheJobWithAnErrorEvent()
    {
        var runtime = await RuntimeAsync();
        // Writes a rule row with a non-JSON value straight into user_rules. Processing then fails
        // the job, and a DocumentFailed audit event with Error severity is recorded.
        await new SqliteConnectionFactory(runtime.DatabasePath).ExecuteAsync("INSERT INTO user_rules VALUES ('broken', 1, 'not json')", default);
        _temp.Write("inbox/a.txt", Invoice);
        Assert.Equal(ProcessingJobState.Failed, (await ProcessAsync(runtime)).Single().FinalState);
        var failure = (await runtime.AuditReader.ListRecentAsync(10, default)).First(e => e.EventType == "DocumentFailed");
        Assert.Equal(AuditSeverity.Error, failure.Severity);
    }
}
