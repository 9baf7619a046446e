using System.Text.Json;
using System.Text.RegularExpressions;
using PaperPilot.Contracts.Analysis;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Safety;

namespace PaperPilot.Application.Processing;

public sealed record DocumentProcessingPipelineOptions(FileStabilityPolicy StabilityPolicy, string? PreExtractedText, string? PreExtractedTextSource)
{
    public static DocumentProcessingPipelineOptions Default { get; } = new(FileStabilityPolicy.Default, null, null);
}

public sealed record DocumentProcessingResult(Guid JobId, Guid? DocumentId, ProcessingJobState FinalState, string Message);

/// <summary>
/// Takes one leased job from a detected file to a filed or reviewable document: stability and
/// source checks, hash and type, duplicates, text, classification and fields, the local model when
/// one is loaded, rules, name, destination, confidence, then automatic filing or review. A bad file
/// never throws: its job ends Failed with an Error audit event.
/// </summary>
public sealed class DocumentProcessingPipeline(
    IProcessingQueue queue,
    IFileStabilityDetector stabilityDetector,
    IApprovedPathPolicy pathPolicy,
    IHashService hashService,
    IDocumentStore documentStore,
    IDuplicateDetector duplicateDetector,
    IDocumentTypeDetector typeDetector,
    IDocumentTextExtractor textExtractor,
    IDocumentTextStore textStore,
    IDocumentAnalysisStore analysisStore,
    IApprovedRootStore approvedRootStore,
    IDeterministicDocumentClassifier classifier,
    IFieldExtractor fieldExtractor,
    IDocumentFilenameGenerator filenameGenerator,
    IDestinationSuggester destinationSuggester,
    IConfidenceScorer confidenceScorer,
    IAuditLog auditLog,
    ILocalInferenceEngine inferenceEngine,
    IStructuredAnalysisValidator analysisValidator,
    IDocumentRuleEngine ruleEngine,
    IAutomaticProcessingPolicy automaticPolicy,
    IControlledFileActionService fileActionService)
{
    private static readonly string[] DocumentTypes = Enum.GetNames<DocumentClass>();

    public async Task<DocumentProcessingResult> ProcessAsync(ProcessingJob job, DocumentProcessingPipelineOptions options, CancellationToken cancellationToken)
    {
        Guid? documentId = null;
        try
        {
            var stability = await stabilityDetector.WaitUntilStableAsync(job.Path, options.StabilityPolicy, cancellationToken).ConfigureAwait(false);
            if (!stability.IsStable)
                return await FailAsync(job, null, stability.Reason, cancellationToken).ConfigureAwait(false);
            var source = pathPolicy.ValidateSource(job.Path);
            if (!source.IsValid)
                return await FailAsync(job, null, source.Message, cancellationToken).ConfigureAwait(false);

            var file = new FileInfo(job.Path.FullPath);
            var document = await documentStore.FindByCurrentPathAsync(job.Path, cancellationToken).ConfigureAwait(false)
                ?? await documentStore.CreateDetectedAsync(job.Path, new FileMetadata(file.Name, file.Extension, file.Length, file.LastWriteTimeUtc), job.DetectedAt, cancellationToken).ConfigureAwait(false);
            documentId = document.Id;
            var hash = await hashService.ComputeSha256Async(job.Path, cancellationToken).ConfigureAwait(false);
            var fileType = await typeDetector.DetectAsync(job.Path, cancellationToken).ConfigureAwait(false);
            await documentStore.UpdateHashAndTypeAsync(document.Id, hash, fileType, MimeType(fileType), cancellationToken).ConfigureAwait(false);

            var duplicate = await duplicateDetector.CheckExactDuplicateAsync(hash, document.Id, cancellationToken).ConfigureAwait(false);
            if (duplicate.IsDuplicate || fileType == DocumentFileType.Unknown)
            {
                await documentStore.UpdateStatusAsync(document.Id, DocumentStatus.Ignored, null, cancellationToken).ConfigureAwait(false);
                return duplicate.IsDuplicate
                    ? await CompleteAsync(job, document.Id, ProcessingJobState.Duplicate, $"Same content as {duplicate.ExistingPath}.", cancellationToken).ConfigureAwait(false)
                    : await CompleteAsync(job, document.Id, ProcessingJobState.Ignored, "The file type is not supported.", cancellationToken).ConfigureAwait(false);
            }

            var extraction = options.PreExtractedText is { } preExtracted
                ? ExtractionResult.Succeeded(ExtractionMethod.Ocr, preExtracted)
                : await textExtractor.ExtractAsync(new DocumentRef(document.Id, job.Path, fileType), cancellationToken).ConfigureAwait(false);
            var text = Normalize(extraction.Text);
            await textStore.SaveAsync(new DocumentTextRecord(document.Id, extraction.Method, extraction.Language, extraction.Text, text, extraction.OcrQuality, DateTimeOffset.UtcNow), document, cancellationToken).ConfigureAwait(false);
            var textNote = extraction.Success
                ? $"Text read by {options.PreExtractedTextSource ?? extraction.Method.ToString()}."
                : $"Text extraction failed: {extraction.ErrorMessage}";
            await AuditAsync(extraction.Success ? AuditSeverity.Information : AuditSeverity.Warning, "TextExtracted", textNote, job, document.Id, cancellationToken).ConfigureAwait(false);

            var classification = classifier.Classify(text, document.Metadata);
            var draft = new DocumentAnalysisDraft(
                document.Id, classification.DocumentClass, fieldExtractor.Extract(text, classification.DocumentClass), null, null, false,
                classification.Confidence, extraction.Success ? classification.Reasons : [.. classification.Reasons, textNote]);
            if (await inferenceEngine.IsAvailableAsync(cancellationToken).ConfigureAwait(false))
                draft = await ApplyLocalModelAsync(draft, text, cancellationToken).ConfigureAwait(false);
            draft = draft with { SensitiveFlag = draft.DocumentClass is DocumentClass.BankStatement or DocumentClass.TaxDocument or DocumentClass.MedicalStatement or DocumentClass.PayStub };

            var rules = await ruleEngine.ApplyAsync(draft, cancellationToken).ConfigureAwait(false);
            draft = rules.Draft;
            var userRule = rules.Match.Rule.CreatedByUser;
            var root = await approvedRootStore.GetDefaultAsync(cancellationToken).ConfigureAwait(false);
            var fileName = filenameGenerator.Generate(draft, file.Extension).FileName;
            var destination = root is null ? null : destinationSuggester.Suggest(draft, root, fileName);
            var confidence = confidenceScorer.Score(new ConfidenceInputs(draft.ClassificationConfidence, draft.Fields, userRule, extraction.OcrQuality));
            await analysisStore.SaveAsync(new DocumentAnalysisRecord(
                document.Id, draft, fileName, destination?.DestinationPath.FullPath, destination?.ApprovedRootId, confidence.Value,
                userRule ? rules.Match.Rule.Id : null, DateTimeOffset.UtcNow), cancellationToken).ConfigureAwait(false);

            var decision = await automaticPolicy.EvaluateAsync(draft, confidence, rules.Match, cancellationToken).ConfigureAwait(false);
            var reason = decision.Reason;
            if (decision.Allow && destination is not null)
            {
                var move = await fileActionService.MoveOrRenameAsync(new ControlledFileActionCommand(
                    document.Id, FileActionType.Move, job.Path, destination.DestinationPath, destination.ApprovedRootId, FileActionTrigger.ExplicitRule, rules.Match.Rule.Id), cancellationToken).ConfigureAwait(false);
                if (move.Success)
                {
                    await documentStore.UpdateCurrentPathAsync(document.Id, move.Action!.NewPath, DocumentStatus.Organized, cancellationToken).ConfigureAwait(false);
                    return await CompleteAsync(job, document.Id, ProcessingJobState.Organized, $"Filed to {move.Action.NewPath}. {reason}", cancellationToken).ConfigureAwait(false);
                }

                reason = $"Automatic filing failed: {move.ErrorMessage}";
            }
            else if (decision.Allow)
                reason = "No approved root to file into.";

            await documentStore.UpdateStatusAsync(document.Id, DocumentStatus.AwaitingReview, draft.SensitiveFlag, cancellationToken).ConfigureAwait(false);
            return await CompleteAsync(job, document.Id, ProcessingJobState.AwaitingReview, $"{draft.DocumentClass} awaiting review. {reason}", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return await FailAsync(job, documentId, ex.Message, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A valid answer overrides the class and every field it fills; an invalid one is only noted.
    /// </summary>
    private async Task<DocumentAnalysisDraft> ApplyLocalModelAsync(DocumentAnalysisDraft draft, string text, CancellationToken cancellationToken)
    {
        var result = await inferenceEngine.GenerateStructuredAsync(new StructuredAnalysisRequest(text, DocumentTypes, 2000), cancellationToken).ConfigureAwait(false);
        var validation = analysisValidator.Validate(result, new StructuredAnalysisSchema(DocumentTypes.ToHashSet()));
        if (validation.Analysis is not { } model)
            return draft with { Reasons = [.. draft.Reasons, "Local model answer rejected: " + string.Join("; ", validation.Errors)] };

        static string? Filled(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
        var fields = draft.Fields;
        return draft with
        {
            DocumentClass = Enum.Parse<DocumentClass>(model.DocumentType),
            Fields = fields with
            {
                Organization = Filled(model.Organization) ?? fields.Organization,
                DocumentDate = Filled(model.DocumentDate) ?? fields.DocumentDate,
                DueDate = Filled(model.DueDate) ?? fields.DueDate,
                ReferenceNumber = Filled(model.ReferenceNumber) ?? fields.ReferenceNumber,
                Total = model.Total ?? fields.Total,
                Currency = Filled(model.Currency) ?? fields.Currency,
            },
            Reasons = [.. draft.Reasons, "Local model: " + model.Reason],
        };
    }

    private static string Normalize(string text) => string.Join("\n", text.ReplaceLineEndings("\n").Split('\n')
        .Select(line => Regex.Replace(line, "[ \t]+", " ").Trim())
        .Where(line => line.Length > 0));

    private static string MimeType(DocumentFileType fileType) => fileType switch
    {
        DocumentFileType.Pdf => "application/pdf",
        DocumentFileType.Png => "image/png",
        DocumentFileType.Jpeg => "image/jpeg",
        DocumentFileType.Tiff => "image/tiff",
        DocumentFileType.PlainText => "text/plain",
        DocumentFileType.WordDocument => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _ => "application/octet-stream",
    };

    private async Task<DocumentProcessingResult> CompleteAsync(ProcessingJob job, Guid documentId, ProcessingJobState state, string message, CancellationToken cancellationToken)
    {
        await queue.CompleteAsync(job.Id, state, documentId, null, cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditSeverity.Information, "Document" + state, message, job, documentId, cancellationToken).ConfigureAwait(false);
        return new DocumentProcessingResult(job.Id, documentId, state, message);
    }

    private async Task<DocumentProcessingResult> FailAsync(ProcessingJob job, Guid? documentId, string error, CancellationToken cancellationToken)
    {
        if (documentId is { } id)
            await documentStore.UpdateStatusAsync(id, DocumentStatus.Failed, null, cancellationToken).ConfigureAwait(false);
        await queue.CompleteAsync(job.Id, ProcessingJobState.Failed, documentId, error, cancellationToken).ConfigureAwait(false);
        await AuditAsync(AuditSeverity.Error, "DocumentFailed", error, job, documentId, cancellationToken).ConfigureAwait(false);
        return new DocumentProcessingResult(job.Id, documentId, ProcessingJobState.Failed, error);
    }

    private Task AuditAsync(AuditSeverity severity, string eventType, string message, ProcessingJob job, Guid? documentId, CancellationToken cancellationToken) =>
        auditLog.RecordAsync(AuditEvent.Create(eventType, severity, message, documentId, job.Id, JsonSerializer.Serialize(new { path = job.Path.FullPath })), cancellationToken);
}
