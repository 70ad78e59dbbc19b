/*
 * Runs one SQL statement as the engine's prepared statement, with the command's parameters bound
 * into it.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Data.PreparedStatement;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data;

/// <summary>
/// Each execution prepares the text, binds the parameters, runs the statement and destroys it. The
/// result goes to a new DuckDBDataReader, which owns it from then on.
/// </summary>
public sealed class DuckDBCommand : DbCommand
{
    [AllowNull]
    public override string CommandText { get; set; } = "";

    public override int CommandTimeout { get; set; }

    public override CommandType CommandType { get; set; } = CommandType.Text;

    public override bool DesignTimeVisible { get; set; }

    public override UpdateRowSource UpdatedRowSource { get; set; }

    public new DuckDBParameterCollection Parameters { get; } = new();

    protected override DbConnection? DbConnection { get; set; }

    protected override DbParameterCollection DbParameterCollection => Parameters;

    protected override DbTransaction? DbTransaction { get; set; }

    public override void Cancel() { }

    public override void Prepare() { }

    protected override DbParameter CreateDbParameter() => new DuckDBParameter();

    public override int ExecuteNonQuery()
    {
        // RecordsAffected comes from the result's changed-row count; disposing the reader releases
        // the result.
        using var reader = ExecuteReader();
        return reader.RecordsAffected;
    }

    public override object? ExecuteScalar()
    {
        using var reader = ExecuteReader();
        // Returns null when there are no rows, whereas a NULL first value comes back as
        // DBNull.Value.
        return reader.Read() ? reader.GetValue(0) : null;
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        // The connection must be a DuckDBConnection and already open.
        var connection = (DuckDBConnection?)DbConnection ?? throw new InvalidOperationException("The command has no connection.");
        if (connection.State != ConnectionState.Open)
        {
            throw new InvalidOperationException("The connection is not open.");
        }

        // Prepared before the try, so the finally also destroys a statement whose preparation
        // failed, after its error text has been read from it.
        var failed = duckdb_prepare(connection.NativeConnection, CommandText, out var statement) != 0;
        try
        {
            if (failed)
            {
                throw new DuckDBException(Text(duckdb_prepare_error(statement)));
            }

            Bind(statement);
            if (duckdb_execute_prepared(statement, out var result) != 0)
            {
                // The message is copied out before the result is destroyed.
                var message = Text(duckdb_result_error(ref result));
                duckdb_destroy_result(ref result);
                throw new DuckDBException(message);
            }

            // The statement is still destroyed in the finally, while the result stays with the
            // reader.
            return new DuckDBDataReader(result);
        }
        finally
        {
            duckdb_destroy_prepare(ref statement);
        }
    }

    // Unnamed parameters go to $1, $2, ... in order; named ones to $name.
    private void Bind(IntPtr statement)
    {
        for (var position = 0; position < Parameters.Count; position++)
        {
            var parameter = Parameters[position];
            // Leading $, @ and : are stripped, so "@city" binds to $city; an empty name binds by
            // position.
            var name = parameter.ParameterName.TrimStart('$', '@', ':');
            // Every parameter, named or not, takes up a position. In [named x, unnamed], the
            // unnamed one binds to $2.
            var index = (ulong)position + 1;
            if (name != "" && duckdb_bind_parameter_index(statement, out index, name) != 0)
            {
                throw new InvalidOperationException($"The statement has no parameter named \"{name}\".");
            }

            var value = parameter.Value;
            var state = 0;
            if (value.IsNull())
            {
                state = duckdb_bind_null(statement, index);
            }
            else
            {
                // An explicitly set DbType converts the value toward that type, given the type the
                // statement expects at this index. Otherwise the value's own CLR type decides the
                // engine value.
                if (parameter.HasDbType)
                {
                    value = DbTypeConverter.Convert(value!, parameter.DbType, duckdb_param_type(statement, index), new ParameterLabel((long)index, name));
                }

                var native = ClrToDuckDBConverter.ToDuckDBValue(value!);
                state = duckdb_bind_value(statement, index, native);
                // The value handle is destroyed right after binding, whether or not the bind
                // succeeded.
                duckdb_destroy_value(ref native);
            }

            if (state != 0)
            {
                throw new DuckDBException($"Could not bind parameter {new ParameterLabel((long)index, name)}: {Text(duckdb_prepare_error(statement))}");
            }
        }
    }
}
