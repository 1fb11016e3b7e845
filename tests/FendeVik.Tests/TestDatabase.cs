/*
 * The constructor creates a randomly named database on the server named by FENDEVIK_TEST_DB, then
 * runs each given schema file from the output's schema folder against it, and Dispose drops it.
 * Execute and Scalar open a new connection per call and bind the tuple arguments as parameters,
 * sending null as DBNull.
 */
using MySqlConnector;

namespace FendeVik.Tests;

/// <summary>A fresh database on the test server (FENDEVIK_TEST_DB), made from the given schema files.</summary>
public sealed class TestDatabase : IDisposable
{
    private readonly string _server;

    public TestDatabase(params string[] schemaFiles)
    {
        _server = Environment.GetEnvironmentVariable("FENDEVIK_TEST_DB")
            ?? throw new InvalidOperationException("FENDEVIK_TEST_DB is not set; run tests/run.sh.");
        // Sixteen hex characters of a GUID give names like t_ plus 16 characters, letters and
        // digits only, which is why the name can be put straight into SQL.
        Name = "t_" + Guid.NewGuid().ToString("N")[..16];
        Execute(_server, $"CREATE DATABASE {Name} CHARACTER SET utf8mb4");
        // The server string has no database; this one adds it, and every later call uses it.
        ConnectionString = new MySqlConnectionStringBuilder(_server) { Database = Name }.ConnectionString;
        // Each schema file runs as one whole script, in the order given.
        foreach (var file in schemaFiles)
            Execute(ConnectionString, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema", file)));
    }

    public string Name { get; }
    public string ConnectionString { get; }

    public static TestDatabase Firm() => new("firm.sql");
    public static TestDatabase License() => new("license.sql", "remote.sql");

    public void Execute(string sql, params (string Name, object? Value)[] args) => Execute(ConnectionString, sql, args);

    public object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        using var command = Command(connection, sql, args);
        var value = command.ExecuteScalar();
        // SQL NULL comes back as null so callers can check with is null.
        return value is DBNull ? null : value;
    }

    private static void Execute(string cs, string sql, params (string Name, object? Value)[] args)
    {
        using var connection = new MySqlConnection(cs);
        connection.Open();
        using var command = Command(connection, sql, args);
        command.ExecuteNonQuery();
    }

    private static MySqlCommand Command(MySqlConnection connection, string sql, (string Name, object? Value)[] args)
    {
        var command = new MySqlCommand(sql, connection);
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public void Dispose()
    {
        // A MySqlException during the drop is swallowed, and the database then stays on the
        // server.
        try { Execute(_server, $"DROP DATABASE IF EXISTS {Name}"); } catch (MySqlException) { }
    }
}
