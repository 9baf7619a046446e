/*
 * SQLite stores for the user's configuration: approved roots, watched folders, key-value settings
 * and rules. Roots and folders are upserts keyed by id and listed by rowid, so an updated entry
 * keeps its place in the list. Settings and rules use INSERT OR REPLACE. Rules are kept as JSON
 * and sorted in memory. Every rule change reloads the JSON, applies a record copy made with the
 * change, and saves the rule whole.
 */
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Documents;
using PaperPilot.Core.Files;
using PaperPilot.Core.Rules;
using PaperPilot.Core.Safety;
using static PaperPilot.Infrastructure.Database.SqliteConnectionFactory;

namespace PaperPilot.Infrastructure.Database;

/// <summary>
/// Roots are listed in insert order; the first one saved is the default.
/// </summary>
public sealed class SqliteApprovedRootStore(SqliteConnectionFactory factory) : IApprovedRootStore
{
    /// <summary>
    /// ON CONFLICT DO UPDATE edits the existing row in place, keeping its rowid and therefore its
    /// list position and default status. INSERT OR REPLACE would delete the row and insert it again
    /// with a new rowid.
    /// </summary>
    public Task SaveAsync(ApprovedRoot root, CancellationToken cancellationToken) =>
        factory.ExecuteAsync(
            "INSERT INTO approved_roots VALUES (@p0, @p1, @p2, @p3) ON CONFLICT (id) DO UPDATE SET path = @p1, display_name = @p2, allow_network_paths = @p3",
            cancellationToken, root.Id, root.Path, root.DisplayName, root.AllowNetworkPaths);

    public Task<IReadOnlyList<ApprovedRoot>> ListAsync(CancellationToken cancellationToken) =>
        factory.QueryAsync(
            "SELECT id, path, display_name, allow_network_paths FROM approved_roots ORDER BY rowid",
            r => new ApprovedRoot(Guid.Parse(r.GetString(0)), new LocalPath(r.GetString(1)), r.GetString(2), r.GetBoolean(3)),
            cancellationToken);

    /// <summary>
    /// Null when no root has been saved; ApproveAsync then refuses to file the document.
    /// </summary>
    public async Task<ApprovedRoot?> GetDefaultAsync(CancellationToken cancellationToken) =>
        (await ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault();
}

public sealed class SqliteWatchedFolderStore(SqliteConnectionFactory factory) : IWatchedFolderStore
{
    /// <summary>
    /// Updating an existing id keeps its rowid, so the folder's position in the list does not
    /// change.
    /// </summary>
    public Task SaveAsync(WatchedFolder folder, CancellationToken cancellationToken) =>
        factory.ExecuteAsync(
            "INSERT INTO watched_folders VALUES (@p0, @p1, @p2, @p3) ON CONFLICT (id) DO UPDATE SET path = @p1, recursive = @p2, enabled = @p3",
            cancellationToken, folder.Id, folder.Path, folder.Recursive, folder.Enabled);

    public Task<IReadOnlyList<WatchedFolder>> ListAsync(CancellationToken cancellationToken) =>
        factory.QueryAsync(
            "SELECT id, path, recursive, enabled FROM watched_folders ORDER BY rowid",
            r => new WatchedFolder(Guid.Parse(r.GetString(0)), new LocalPath(r.GetString(1)), r.GetBoolean(2), r.GetBoolean(3)),
            cancellationToken);

    /// <summary>
    /// Updating an unknown id changes no rows and does not throw.
    /// </summary>
    public Task SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("UPDATE watched_folders SET enabled = @p1 WHERE id = @p0", cancellationToken, id, enabled);
}

public sealed class SqliteUserSettingStore(SqliteConnectionFactory factory) : IUserSettingStore
{
    /// <summary>
    /// Saving an existing key overwrites its value.
    /// </summary>
    public Task SaveAsync(string key, string value, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("INSERT OR REPLACE INTO user_settings VALUES (@p0, @p1)", cancellationToken, key, value);

    /// <summary>
    /// Null for a key that has never been saved.
    /// </summary>
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken) =>
        (await factory.QueryAsync("SELECT value FROM user_settings WHERE key = @p0", r => r.GetString(0), cancellationToken, key).ConfigureAwait(false)).FirstOrDefault();
}

/// <summary>
/// Each rule is kept whole as JSON beside its priority; rules are listed by priority, then age.
/// </summary>
public sealed class SqliteRuleStore(SqliteConnectionFactory factory) : IRuleStore
{
    /// <summary>
    /// Priority is also written as a column, but ListAsync sorts the deserialized rules in memory
    /// rather than in SQL.
    /// </summary>
    public Task SaveAsync(UserRule rule, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("INSERT OR REPLACE INTO user_rules VALUES (@p0, @p1, @p2)", cancellationToken, rule.Id, rule.Priority, ToJson(rule));

    /// <summary>
    /// Lower priority values come first. Equal priorities are ordered by CreatedAt, oldest first.
    /// </summary>
    public async Task<IReadOnlyList<UserRule>> ListAsync(CancellationToken cancellationToken) =>
        (await factory.QueryAsync("SELECT rule_json FROM user_rules", r => FromJson<UserRule>(r, 0), cancellationToken).ConfigureAwait(false))
        .OrderBy(rule => rule.Priority).ThenBy(rule => rule.CreatedAt).ToArray();

    /// <summary>
    /// Filtering after the sort keeps the same order among enabled rules.
    /// </summary>
    public async Task<IReadOnlyList<UserRule>> ListEnabledAsync(CancellationToken cancellationToken) =>
        (await ListAsync(cancellationToken).ConfigureAwait(false)).Where(rule => rule.Enabled).ToArray();

    public Task SetEnabledAsync(Guid ruleId, bool enabled, CancellationToken cancellationToken) =>
        UpdateAsync(ruleId, rule => rule with { Enabled = enabled, UpdatedAt = DateTimeOffset.UtcNow }, cancellationToken);

    /// <summary>
    /// Deleting an unknown id is silent, unlike SetEnabledAsync and MarkMatchedAsync, which throw.
    /// </summary>
    public Task DeleteAsync(Guid ruleId, CancellationToken cancellationToken) =>
        factory.ExecuteAsync("DELETE FROM user_rules WHERE id = @p0", cancellationToken, ruleId);

    /// <summary>
    /// MatchCount is incremented from the stored value, so 4 becomes 5. UpdatedAt is left
    /// unchanged.
    /// </summary>
    public Task MarkMatchedAsync(Guid ruleId, DateTimeOffset matchedAt, CancellationToken cancellationToken) =>
        UpdateAsync(ruleId, rule => rule with { LastMatchedAt = matchedAt, MatchCount = rule.MatchCount + 1 }, cancellationToken);

    /// <summary>
    /// Reads the rule by id, applies change and saves the result whole. An unknown id throws
    /// KeyNotFoundException.
    /// </summary>
    private async Task UpdateAsync(Guid ruleId, Func<UserRule, UserRule> change, CancellationToken cancellationToken)
    {
        var rule = (await factory.QueryAsync("SELECT rule_json FROM user_rules WHERE id = @p0", r => FromJson<UserRule>(r, 0), cancellationToken, ruleId).ConfigureAwait(false)).FirstOrDefault()
            ?? throw new KeyNotFoundException($"Rule {ruleId} was not found.");
        await SaveAsync(change(rule), cancellationToken).ConfigureAwait(false);
    }
}
