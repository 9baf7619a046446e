/*
 * Contract that lists the items currently awaiting review.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IReviewQueueReader
{
    Task<IReadOnlyList<ReviewQueueItem>> ListAwaitingReviewAsync(CancellationToken cancellationToken);
}
