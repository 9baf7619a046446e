/*
 * Contract that saves watched folders, lists them, and turns one on or off by id.
 */
using PaperPilot.Core.Documents;

namespace PaperPilot.Core.Abstractions;

public interface IWatchedFolderStore
{
    Task SaveAsync(WatchedFolder folder, CancellationToken cancellationToken);

    Task<IReadOnlyList<WatchedFolder>> ListAsync(CancellationToken cancellationToken);

    Task SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken);
}
