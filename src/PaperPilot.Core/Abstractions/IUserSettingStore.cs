/*
 * Contract for string key-value settings, where a read may yield null.
 */
namespace PaperPilot.Core.Abstractions;

public interface IUserSettingStore
{
    Task SaveAsync(string key, string value, CancellationToken cancellationToken);

    Task<string?> GetAsync(string key, CancellationToken cancellationToken);
}
