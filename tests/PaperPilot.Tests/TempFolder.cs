/*
 * Test helpers for temp folders and a fixed edition. TempFolder gives each test a unique folder
 * under the system temp path, writes files into it, and opens either a migrated database or an
 * initialized runtime. Both use the same data/paperpilot.db path, and the folder is deleted on
 * dispose. FixedEdition reports a constant edition, and its three activation and switch methods
 * throw NotSupportedException.
 */
using PaperPilot.App.Runtime;
using PaperPilot.Core.Abstractions;
using PaperPilot.Core.Licensing;
using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

/// <summary>
/// A temp folder for one test, with files and a migrated database inside it.
/// </summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Created on construction with a random suffix after the prefix, so tests running in parallel
    /// never share a folder.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("paperpilot-tests-").FullName;

    /// <summary>
    /// Creates any missing parent folders first, so nested paths such as inbox/old/copy.txt work;
    /// returns the full path.
    /// </summary>
    public string Write(string relativePath, string text)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public async Task<SqliteConnectionFactory> DatabaseAsync()
    {
        // Migration runs before the factory is returned, so stores built on it find their tables.
        var factory = new SqliteConnectionFactory(Path.Combine(Root, "data", "paperpilot.db"));
        await new SqliteMigrator(factory).ApplyAsync(default);
        return factory;
    }

    public async Task<PaperPilotRuntime> RuntimeAsync()
    {
        var runtime = new PaperPilotRuntime(Path.Combine(Root, "data", "paperpilot.db"));
        // Initializes before returning, so callers receive a ready runtime.
        await runtime.InitializeAsync(default);
        return runtime;
    }

    /// <summary>
    /// A file of this repository, such as a stand-in under stubs/.
    /// </summary>
    public static string RepositoryFile(string relativePath)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binary's folder to the first ancestor containing a stubs folder,
        // and treats that as the repository root.
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
            folder = folder.Parent!;
        return Path.Combine(folder.FullName, relativePath);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail the test during
        // cleanup.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// A test's own edition service: reports the given edition; activation is not part of these tests.
/// </summary>
public sealed class FixedEdition(PaperPilotEdition edition) : IEditionService
{
    public Task<LocalLicenseState> GetLicenseAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new LocalLicenseState(edition, LocalLicenseSource.None, "Test", null, null));

    public Task<EditionCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new EditionCapabilities(edition, edition != default, edition != default));

    public Task<SignedLicenseActivationResult> ActivateSignedLicenseAsync(string json, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task<OnlineLicenseActivationResult> ActivateOnlineLicenseAsync(PaperPilotOnlineLicenseActivation activation, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task SetDevelopmentEditionAsync(PaperPilotEdition value, CancellationToken cancellationToken) => throw new NotSupportedException();
}
