/*
 * Contract with one operation, which deletes the local index.
 */
namespace PaperPilot.Core.Abstractions;

public interface ILocalIndexMaintenanceService
{
    Task DeleteLocalIndexAsync(CancellationToken cancellationToken);
}
