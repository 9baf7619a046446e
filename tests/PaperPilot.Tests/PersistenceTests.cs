/*
 * Tests two SQLite stores directly on a migrated database. For the processing queue it checks
 * lease order, lease expiry, attempt counting and the state-machine guard on completion. For the
 * full-text search reader it checks blank queries, wildcard characters, result limits and snippet
 * length. AddDocumentAsync seeds searchable documents: it creates a detected document record, then
 * saves its text through the text store.
 */
using PaperPilot.Application.Processing;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

public sealed class PersistenceTests
{
    /// <summary>
    /// Creates the detected record first, then saves the same text in both text fields against it,
    /// which makes it findable by the search reader below.
    /// </summary>
    private static async Task<DocumentRecord> AddDocumentAsync(SqliteConnectionFactory factory, string path, string text)
    {
        var document = await new SqliteDocumentStore(factory).CreateDetectedAsync(LocalPath.From(path), new FileMetadata(Path.GetFileName(path), ".txt", 1, default), DateTimeOffset.UtcNow, default);
        await new SqliteDocumentTextStore(factory).SaveAsync(new DocumentTextRecord(document.Id, ExtractionMethod.PlainText, null, text, text, null, DateTimeOffset.UtcNow), document, default);
        return document;
    }

    [Fact]
    public async Task QueueLeasesOldestFirstLeasesExpiredJobsAgainAndRefusesForbiddenTransitions()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        // Migrates again over a database that DatabaseAsync has already migrated.
        await new SqliteMigrator(factory).ApplyAsync(default);
        var queue = new SqliteProcessingQueue(factory, new ProcessingStateMachine());
        var now = DateTimeOffset.UtcNow;
        var newer = await queue.EnqueueAsync(new DocumentDetection(LocalPath.From(temp.Write("b.txt", "b")), now), default);
        // Enqueued second but detected a minute earlier, so it leases first: the order follows
        // detection time, not insertion.
        var older = await queue.EnqueueAsync(new DocumentDetection(LocalPath.From(temp.Write("a.txt", "a")), now.AddMinutes(-1)), default);

        // A zero lease duration expires at once. After the short delay, the same job leases again
        // at attempt 2, still Processing.
        Assert.Equal(older, (await queue.LeaseNextAsync("w", TimeSpan.Zero, default))!.Id);
        await Task.Delay(20);
        var again = await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(5), default);
        Assert.Equal((older, 2, ProcessingJobState.Processing), (again!.Id, again.Attempts, again.State));
        // The newer job leases next. With both jobs held for five minutes, the queue then returns
        // null.
        Assert.Equal(newer, (await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(5), default))!.Id);
        Assert.Null(await queue.LeaseNextAsync("w", TimeSpan.FromMinutes(5), default));

        // Once the job is AwaitingReview, a later move to Failed is refused with
        // InvalidOperationException.
        await queue.CompleteAsync(older, ProcessingJobState.AwaitingReview, null, null, default);
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.CompleteAsync(older, ProcessingJobState.Failed, null, "late", default));
    }

    [Fact]
    public async Task SearchTakesWildcardsLiterallyAndLimitsWithSnippets()
    {
        using var temp = new TempFolder();
        var factory = await temp.DatabaseAsync();
        var search = new SqliteSearchIndexReader(factory);
        // The phrase sits between 100 x's and 100 y's, so a snippet under 150 characters must be
        // trimmed around the match.
        var literal = await AddDocumentAsync(factory, temp.Write("a.txt", ""), new string('x', 100) + " paid 100% to ACME_Corp " + new string('y', 100));
        // This text differs from the first only where % and _ would act as SQL LIKE wildcards:
        // "100%" would match 1000, and "ACME_Corp" would match the X. A single hit on each query
        // therefore shows both characters are taken literally.
        await AddDocumentAsync(factory, temp.Write("b.txt", ""), "paid 1000 to ACMEXCorp");

        // A whitespace-only query returns no results.
        Assert.Empty(await search.SearchAsync("  ", 10, default));
        Assert.Equal(literal.Id, Assert.Single(await search.SearchAsync("100%", 10, default)).DocumentId);
        // The lower-case query finds the mixed-case text, so matching ignores case.
        var hit = Assert.Single(await search.SearchAsync("acme_corp", 10, default));
        Assert.Contains("ACME_Corp", hit.Snippet);
        Assert.True(hit.Snippet!.Length < 150);
        // Both documents contain "paid", so a limit of 1 caps the result at one while a limit of
        // 10 returns two.
        Assert.Single(await search.SearchAsync("paid", 1, default));
        Assert.Equal(2, (await search.SearchAsync("paid", 10, default)).Count);
    }
}
