/*
 * An ADO.NET connection to an embedded engine database: in memory for "Data Source=:memory:" (or
 * no data source), else the file the data source names.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data;

public class DuckDBException(string message) : DbException(message);

/// <summary>
/// Holds the database and connection handles while open. Close releases the connection before the
/// database, and Dispose goes through Close.
/// </summary>
public sealed class DuckDBConnection : DbConnection
{
    private IntPtr database;
    private ConnectionState state;

    public DuckDBConnection() { }

    public DuckDBConnection(string connectionString) => ConnectionString = connectionString;

    [AllowNull]
    public override string ConnectionString { get; set; } = "";

    public override string Database => "";

    /// <summary>
    /// Parsed from ConnectionString on each call, with keys matched case-insensitively; a missing
    /// key gives an empty string.
    /// </summary>
    public override string DataSource =>
        new DbConnectionStringBuilder { ConnectionString = ConnectionString }.TryGetValue("Data Source", out var source) ? source?.ToString() ?? "" : "";

    /// <summary>
    /// Reports the native library's own version string.
    /// </summary>
    public override string ServerVersion => Text(duckdb_library_version());

    public override ConnectionState State => state;

    internal DuckDBNativeConnection NativeConnection { get; private set; } = null!;

    public override void Open()
    {
        // Opening twice throws, but a closed connection can be opened again.
        if (state == ConnectionState.Open)
        {
            throw new InvalidOperationException("The connection is already open.");
        }

        // A null path asks the engine for an in-memory database.
        var path = DataSource is "" or ":memory:" ? null : DataSource;
        if (duckdb_open_ext(path, out database, IntPtr.Zero, out var error) != 0)
        {
            throw new DuckDBException(TakeText(error));
        }

        if (duckdb_connect(database, out var connection) != 0)
        {
            // Closes the database just opened, so a failed connect leaves no handle behind and the
            // state stays Closed.
            duckdb_close(ref database);
            throw new DuckDBException("Could not connect to the database.");
        }

        NativeConnection = connection;
        state = ConnectionState.Open;
    }

    public override void Close()
    {
        // Close is idempotent, so disposing after an explicit Close does nothing more.
        if (state == ConnectionState.Closed)
        {
            return;
        }

        NativeConnection.Dispose();
        duckdb_close(ref database);
        state = ConnectionState.Closed;
    }

    /// <summary>
    /// The command is bound to this connection, which must be open when the command runs.
    /// </summary>
    public new DuckDBCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();

    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        Close();
        base.Dispose(disposing);
    }
}
