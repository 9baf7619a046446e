/*
 * Immutable result of a duplicate check, with the nullable id and path of a matching existing
 * document.
 */
namespace PaperPilot.Core.Documents;

public sealed record DuplicateCheckResult(
    bool IsDuplicate,
    Guid? ExistingDocumentId,
    string? ExistingPath);
