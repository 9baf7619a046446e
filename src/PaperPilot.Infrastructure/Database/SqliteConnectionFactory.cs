/*
 * Opens a fresh, unpooled connection to one database file for each call and turns .NET values into
 * command parameters. ExecuteAsync and QueryAsync open a connection, run one command and dispose
 * the connection. The static helpers are also used directly by code that manages its own
 * connection and transaction. Enums are written by name both as parameters and inside JSON.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using PaperPilot.Core.Files;

namespace PaperPilot.Infrastructure.Database;

/// <summary>
/// Opens connections to one database file. Values go in as parameters @p0, @p1, … in the order
/// given; Guids and times are stored as text, times in UTC round-trip form.
/// </summary>
public sealed class SqliteConnectionFactory(string databasePath)
{
    /// <summary>
    /// Enums serialize as names, matching how Command binds them.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Creates the parent folder on first use, because SQLite can create a missing database
        // file but not its directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // With pooling off, each connection really closes when disposed.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    public static SqliteCommand Command(SqliteConnection connection, string sql, params object?[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Each value is converted before binding. For example, 12:00 at +02:00 is stored as 10:00
        // at +00:00, and a bool is stored as 1 or 0.
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i] switch
            {
                null => DBNull.Value,
                Guid id => id.ToString(),
                DateTimeOffset time => time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                bool flag => flag ? 1 : 0,
                Enum member => member.ToString(),
                LocalPath path => path.FullPath,
                var value => value,
            });
        return command;
    }

    /// <summary>
    /// Returns the number of rows affected.
    /// </summary>
    public async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params object?[] values)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await Command(connection, sql, values).ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<T>> QueryAsync<T>(string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken, params object?[] values)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await ReadAllAsync(Command(connection, sql, values), map, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads every row into a list before returning, so the reader and connection can be disposed
    /// right away. map must read only from the current row.
    /// </summary>
    public static async Task<IReadOnlyList<T>> ReadAllAsync<T>(SqliteCommand command, Func<SqliteDataReader, T> map, CancellationToken cancellationToken)
    {
        var rows = new List<T>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            rows.Add(map(reader));
        return rows;
    }

    public static string? Text(SqliteDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Parses the round-trip text that Command writes; NULL gives null.
    /// </summary>
    public static DateTimeOffset? Time(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : DateTimeOffset.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// The column must not be NULL; GetString throws on NULL.
    /// </summary>
    public static T FromJson<T>(SqliteDataReader reader, int ordinal) => JsonSerializer.Deserialize<T>(reader.GetString(ordinal), Json)!;

    public static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Json);
}
