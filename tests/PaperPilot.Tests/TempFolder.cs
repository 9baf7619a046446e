using PaperPilot.Infrastructure.Database;

namespace PaperPilot.Tests;

/// <summary>
/// A temp folder for one test, with files and a migrated database inside it.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("paperpilot-tests-").FullName;

    public string Write(string relativePath, string text)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public async Task<SqliteConnectionFactory> DatabaseAsync()
    {
        var factory = new SqliteConnectionFactory(Path.Combine(Root, "data", "paperpilot.db"));
        await new SqliteMigrator(factory).ApplyAsync(default);
        return factory;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
