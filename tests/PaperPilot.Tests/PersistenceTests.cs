using PaperPilot.Application.Processing;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Rules;
using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

public sealed class PersistenceTests
{
    private static readonly ExtractedDocumentFields NoFields = new(null, null, null, null, null, null, null);

    private static async Task<DocumentRecord> AddDocumentAsync(SqliteConnectionFactory factory, string path, string text, DocumentStatus status, string hash = "h")
    {
        var documents = new SqliteDocumentStore(factory);
        var document = await documents.CreateDetectedAsync(LocalPath.From(path), new FileMetadata(Path.GetFileName(path), ".txt", text.Length, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow, default);
        await documents.UpdateHashAndTypeAsync(document.Id, new FileHash(hash), DocumentFileType.PlainText, "text/plain", default);
        await documents.UpdateStatusAsync(document.Id, status, null, default);
        await new SqliteDocumentTextStore(factory).SaveAsync(new DocumentTextRecord(document.Id, ExtractionMethod.PlainText, null, text, text, null, DateTimeOffset.UtcNow), document, default);
        var draft = new DocumentAnalysisDraft(document.Id, DocumentClass.Invoice, NoFields with { Organization = "ACME" }, "Bills", null, false, 0.9, []);
        await new SqliteDocumentAnalysisStore(factory).SaveAsync(new DocumentAnalysisRecord(document.Id, draft, "name.txt", null, null, 0.5, null, DateTimeOffset.UtcNow), default);
        return document;
    }

    private static UserRule Rule(string name, int priority, bool enabled) => new(
        Guid.NewGuid(), name, priority, enabled, new RuleCondition(DocumentClass.Invoice, null, RuleStringMatchKind.Equals, null, RuleStringMatchKind.Equals),
        new RuleAction("Bills", null, false), true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, 0);

    [Fact]
    public async Task QueueLeasesOldestFirstLeasesExpiredJobsAgainAndRefusesForbiddenTransitions()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        await new SqliteMigrator(factory).ApplyAsync(default);
        var queue = new SqliteProcessingQueue(factory, new ProcessingStateMachine());
        var now = DateTimeOffset.UtcNow;
        var newer = await queue.EnqueueAsync(new DocumentDetection(LocalPath.From(temp.Write("b.txt", "b")), now), default);
        var older = await queue.EnqueueAsync(new DocumentDetection(LocalPath.From(temp.Write("a.txt", "a")), now.AddMinutes(-1)), default);

        Assert.Equal(older, (await queue.LeaseNextAsync("w", TimeSpan.Zero, default))!.Id);
        await Task.Delay(20);
        var again = await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(5), default);
        Assert.Equal((older, 2, ProcessingJobState.Processing), (again!.Id, again.Attempts, again.State));
        Assert.Equal(newer, (await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(5), default))!.Id);
        Assert.Null(await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(5), default));

        await queue.CompleteAsync(older, ProcessingJobState.AwaitingReview, null, null, default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.CompleteAsync(older, ProcessingJobState.Failed, null, "late", default));
    }

    [Fact]
    public async Task RuleStoreListsEnabledRulesByPriorityAndCountsMatches()
    {
        using var temp = new TempFolder();
        var rules = new SqliteRuleStore(await temp.DatabaseAsync());
        var late = Rule("late", 20, true);
        var early = Rule("early", 10, true);
        var off = Rule("off", 1, false);
        foreach (var rule in new[] { late, early, off })
            await rules.SaveAsync(rule, default);

        Assert.Equal(["early", "late"], (await rules.ListEnabledAsync(default)).Select(rule => rule.Name));
        await rules.MarkMatchedAsync(late.Id, DateTimeOffset.UtcNow, default);
        await rules.MarkMatchedAsync(late.Id, DateTimeOffset.UtcNow, default);
        await rules.SetEnabledAsync(early.Id, false, default);

        var enabled = Assert.Single(await rules.ListEnabledAsync(default));
        Assert.Equal((late.Id, 2), (enabled.Id, enabled.MatchCount));
        Assert.NotNull(enabled.LastMatchedAt);
        Assert.Equal(3, (await rules.ListAsync(default)).Count);
    }

    [Fact]
    public async Task SearchTakesWildcardsLiterallyAndLimitsWithSnippets()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        var search = new SqliteSearchIndexReader(factory);
        var literal = await AddDocumentAsync(factory, temp.Write("a.txt", ""), new string('x', 100) + " paid 100% to ACME_Corp " + new string('y', 100), DocumentStatus.AwaitingReview);
        await AddDocumentAsync(factory, temp.Write("b.txt", ""), "paid 1000 to ACMEXCorp", DocumentStatus.AwaitingReview);

        Assert.Empty(await search.SearchAsync("  ", 10, default));
        Assert.Equal(literal.Id, Assert.Single(await search.SearchAsync("100%", 10, default)).DocumentId);
        var hit = Assert.Single(await search.SearchAsync("acme_corp", 10, default));
        Assert.Contains("ACME_Corp", hit.Snippet);
        Assert.True(hit.Snippet!.Length < 150);
        Assert.Single(await search.SearchAsync("paid", 1, default));
        Assert.Equal(2, (await search.SearchAsync("paid", 10, default)).Count);
    }

    [Fact]
    public async Task ReviewQueueListsOnlyAwaitingReviewDocumentsWithTheirAnalysis()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        var waiting = await AddDocumentAsync(factory, temp.Write("a.txt", ""), "a", DocumentStatus.AwaitingReview);
        await AddDocumentAsync(factory, temp.Write("b.txt", ""), "b", DocumentStatus.Ignored);

        var item = Assert.Single(await new SqliteReviewQueueReader(factory).ListAwaitingReviewAsync(default));
        Assert.Equal((waiting.Id, "a.txt", DocumentClass.Invoice, "ACME", "name.txt"), (item.DocumentId, item.CurrentFilename, item.DocumentClass, item.Organization, item.SuggestedFilename));
    }

    [Fact]
    public async Task DeletingTheIndexEmptiesDocumentsButKeepsSettingsAndRules()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        var document = await AddDocumentAsync(factory, temp.Write("a.txt", ""), "invoice", DocumentStatus.AwaitingReview);
        var queue = new SqliteProcessingQueue(factory, new ProcessingStateMachine());
        await queue.EnqueueAsync(new DocumentDetection(document.CurrentPath, DateTimeOffset.UtcNow), default);
        var settings = new SqliteUserSettingStore(factory);
        await settings.SaveAsync("processing.mode", "review", default);
        await new SqliteRuleStore(factory).SaveAsync(Rule("keep", 1, true), default);

        await new SqliteLocalIndexMaintenanceService(factory, new SqliteAuditLog(factory)).DeleteLocalIndexAsync(default);

        Assert.Empty(await new SqliteSearchIndexReader(factory).SearchAsync("invoice", 10, default));
        Assert.Null(await new SqliteDocumentTextStore(factory).GetAsync(document.Id, default));
        Assert.Null(await new SqliteDocumentAnalysisStore(factory).GetAsync(document.Id, default));
        Assert.Null(await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(1), default));
        Assert.Equal("review", await settings.GetAsync("processing.mode", default));
        Assert.Single(await new SqliteRuleStore(factory).ListAsync(default));
        Assert.Equal("LocalIndexDeleted", (await new SqliteAuditEventReader(factory).ListRecentAsync(1, default))[0].EventType);
    }

    [Fact]
    public async Task DuplicateDetectorIgnoresTheExcludedDocument()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        var document = await AddDocumentAsync(factory, temp.Write("a.txt", ""), "a", DocumentStatus.AwaitingReview, "abc");
        var detector = new ExactDuplicateDetector(factory);

        Assert.False((await detector.CheckExactDuplicateAsync(new FileHash("abc"), document.Id, default)).IsDuplicate);
        Assert.Equal(document.Id, (await detector.CheckExactDuplicateAsync(new FileHash("abc"), null, default)).ExistingDocumentId);
    }
}
