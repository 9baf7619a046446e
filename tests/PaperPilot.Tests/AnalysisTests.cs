using PaperPilot.Application.Intelligence;
using PaperPilot.Application.Processing;
using PaperPilot.Contracts.Analysis;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Licensing;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;
using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

public sealed class AnalysisTests
{
    private static readonly ExtractedDocumentFields Fields = new("Northwind Energy", "2026-03-05", null, "INV-7", 12m, "EUR", "1 Main St");

    private static DocumentAnalysisDraft Draft(string? template = null, string? category = null) =>
        new(Guid.NewGuid(), DocumentClass.Invoice, Fields, category, template, false, 0.9, []);

    private static UserRule Rule(string name, int priority, RuleCondition condition, bool enabled = true, bool auto = false) =>
        new(Guid.NewGuid(), name, priority, enabled, condition, new RuleAction(name, null, auto), true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null, 0);

    private static RuleCondition Organization(string organization, RuleStringMatchKind kind) => new(DocumentClass.Invoice, organization, kind, null, default);

    [Fact]
    public void ClassifierCountsKeywordsInTextAndFileName()
    {
        var classifier = new KeywordDocumentClassifier();
        Assert.Equal(DocumentClass.Invoice, classifier.Classify("INVOICE number 7\nAmount due 10.00").DocumentClass);
        Assert.Equal(DocumentClass.BankStatement, classifier.Classify("Kontoauszug\nIBAN DE00 1234").DocumentClass);
        Assert.Equal(DocumentClass.PayStub, classifier.Classify("March", new FileMetadata("payslip_march.pdf", ".pdf", 1, default)).DocumentClass);
        var unknown = classifier.Classify("lorem ipsum");
        Assert.Equal((DocumentClass.Unknown, 0.0), (unknown.DocumentClass, unknown.Confidence));
    }

    [Fact]
    public void FieldExtractorReadsDatesTotalsReferenceOrganizationAndAddress()
    {
        var extractor = new RegexFieldExtractor();
        var english = extractor.Extract("Northwind Energy\nInvoice no: INV-7\nDate 05/03/2026\nDue date: 2026-04-01\nService address: 1 Main St\nTotal $1,234.56", DocumentClass.Invoice);
        Assert.Equal(Fields with { DueDate = "2026-04-01", Total = 1234.56m, Currency = "USD" }, english);
        var german = extractor.Extract("2026\nStadtwerke Nord\nDatum 05.03.2026\nGesamtbetrag: 1.234,56 EUR", DocumentClass.Invoice);
        Assert.Equal(("Stadtwerke Nord", "2026-03-05", 1234.56m, "EUR"), (german.Organization, german.DocumentDate, german.Total, german.Currency));
    }

    [Fact]
    public void FileNamesFillTokensDropInvalidCharactersAndKeepTheExtensionWhenCut()
    {
        var generator = new DeterministicFilenameGenerator();
        Assert.Equal("2026-03-05 Northwind Energy Invoice.pdf", generator.Generate(Draft(), "PDF").FileName);
        Assert.Equal("INV-7 Bills.txt", generator.Generate(Draft("{reference} {category} {organization}?<>|", "Bills") with { Fields = Fields with { Organization = null } }, ".txt").FileName);
        Assert.Equal("Document.txt", generator.Generate(Draft("{organization}") with { Fields = Fields with { Organization = "/:*" } }, "txt").FileName);
        var cut = generator.Generate(Draft(new string('a', 50)), "pdf", new FilenamePolicy(20));
        Assert.Equal((new string('a', 16) + ".pdf", true), (cut.FileName, cut.Truncated));

        var root = new ApprovedRoot(Guid.NewGuid(), LocalPath.From("/archive"), "Archive");
        var suggester = new ApprovedRootDestinationSuggester();
        Assert.Equal("/archive/Bills/a.pdf", suggester.Suggest(Draft(null, "Bills"), root, "a.pdf").DestinationPath.FullPath);
        Assert.Equal("/archive/Invoice/a.pdf", suggester.Suggest(Draft(), root, "a.pdf").DestinationPath.FullPath);
    }

    [Fact]
    public async Task RuleEngineTakesTheFirstMatchingEnabledRuleAndStoresTheMatch()
    {
        using var temp = new TempFolder();
        var store = new SqliteRuleStore(await temp.DatabaseAsync());
        var engine = new DeterministicRuleEngine(store);
        var contains = Rule("Contains", 20, Organization("northwind", RuleStringMatchKind.Contains));
        foreach (var rule in new[] { contains, Rule("Equals", 10, Organization("northwind", RuleStringMatchKind.Equals)), Rule("Off", 1, Organization("Northwind Energy", default), enabled: false) })
            await store.SaveAsync(rule, default);

        var applied = await engine.ApplyAsync(Draft(), default);
        Assert.Equal(("Contains", "Contains"), (applied.Match.Rule.Name, applied.Draft.SuggestedCategory));
        Assert.Equal(1, (await store.ListAsync(default)).Single(rule => rule.Id == contains.Id).MatchCount);

        await store.SaveAsync(Rule("First", 5, new RuleCondition(DocumentClass.Invoice, null, default, null, default)), default);
        Assert.Equal("First", (await engine.ApplyAsync(Draft(), default)).Match.Rule.Name);
        var none = await engine.ApplyAsync(Draft() with { DocumentClass = DocumentClass.Receipt, Fields = Fields with { Organization = "Other" } }, default);
        Assert.Equal((Guid.Empty, false, "No user rule matched."), (none.Match.Rule.Id, none.Match.Rule.CreatedByUser, none.Match.Reasons[0]));
    }

    [Fact]
    public void ValidatorReportsEveryErrorAtOnce()
    {
        var schema = new StructuredAnalysisSchema(new HashSet<string> { "Invoice" }, MaxStringLength: 10);
        const string bad = """{"document_type":"Poem","title":"a very long title","document_date":"05.03.2026","total":-1,"confidence":2}""";
        var result = new StructuredAnalysisValidator().Validate(new StructuredAnalysisResult(true, bad, "m", "1", "", ""), schema);
        Assert.False(result.IsValid);
        Assert.Equal(5, result.Errors.Count);
        Assert.Contains("model_not_loaded", new StructuredAnalysisValidator().Validate(new StructuredAnalysisResult(false, "", "", "", "model_not_loaded", "no"), schema).Errors[0]);
    }

    [Fact]
    public async Task AutomaticPolicyRefusesInOrderAndAllowsOnlyBehindTheEditionCheck()
    {
        using var temp = new TempFolder();
        var settings = new SqliteUserSettingStore(await temp.DatabaseAsync());
        var userRule = new RuleMatch(Rule("Auto", 1, Organization("x", default), auto: true), []);
        var builtIn = (await new DeterministicRuleEngine(new SqliteRuleStore(await temp.DatabaseAsync())).ApplyAsync(Draft(), default)).Match;
        async Task<string> Decide(PaperPilotEdition edition, RuleMatch match, bool sensitive, double confidence)
        {
            var decision = await new LocalAutomaticProcessingPolicy(new FixedEdition(edition), settings)
                .EvaluateAsync(Draft() with { SensitiveFlag = sensitive }, new ApplicationConfidence(confidence, []), match, default);
            return decision.Allow ? "allow" : decision.Reason;
        }

        Assert.Contains("not automatic", await Decide(PaperPilotEdition.Pro, userRule, false, 0.9));
        await settings.SaveAsync("processing.mode", "automatic", default);
        Assert.Contains("Pro or Business", await Decide(PaperPilotEdition.Personal, userRule, true, 0.1));
        Assert.Contains("No user rule", await Decide(PaperPilotEdition.Pro, builtIn, true, 0.1));
        Assert.Contains("Sensitive", await Decide(PaperPilotEdition.Pro, userRule, true, 0.1));
        Assert.Contains("below 0.85", await Decide(PaperPilotEdition.Pro, userRule, false, 0.84));
        Assert.Equal("allow", await Decide(PaperPilotEdition.Pro, userRule, false, 0.9));
    }
}
