/*
 * Contract for user rules. It saves rules, lists all of them or only the enabled ones, toggles
 * enabled by id, deletes, and records a rule's match time.
 */
using PaperPilot.Core.Rules;

namespace PaperPilot.Core.Abstractions;

public interface IRuleStore
{
    Task SaveAsync(UserRule rule, CancellationToken cancellationToken);

    Task<IReadOnlyList<UserRule>> ListAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<UserRule>> ListEnabledAsync(CancellationToken cancellationToken);

    Task SetEnabledAsync(Guid ruleId, bool enabled, CancellationToken cancellationToken);

    Task DeleteAsync(Guid ruleId, CancellationToken cancellationToken);

    /// <summary>
    /// The caller passes in the match time, so the store does not read a clock for it.
    /// </summary>
    Task MarkMatchedAsync(Guid ruleId, DateTimeOffset matchedAt, CancellationToken cancellationToken);
}
