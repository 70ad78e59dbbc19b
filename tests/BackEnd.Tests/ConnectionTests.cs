/*
 * Checks one connection from end to end: creating a table, inserting a row of values and a row of
 * NULLs, reading both back with typed getters, scalar queries, a syntax error raised as
 * DuckDBException, and reuse of the command after Close and Open.
 */
using System;
using DuckDB.NET.Data;

namespace BackEnd.Tests;

public class ConnectionTests
{
    [Fact]
    public void ReadsBackInsertedRowsAndReportsEngineErrors()
    {
        // ":memory:" opens a database that lives only in this process.
        using var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE t (i INTEGER, s VARCHAR, d DECIMAL(10,2), ts TIMESTAMP, g UUID, b BOOLEAN)";
        command.ExecuteNonQuery();
        // The text is longer than the 12 bytes the engine stores inline, so it is read from
        // separate string storage.
        command.CommandText = "INSERT INTO t VALUES (1, 'a long text of more than twelve bytes', 12.34, '2024-05-06 07:08:09', 'a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11', true), (NULL, NULL, NULL, NULL, NULL, NULL)";
        // ExecuteNonQuery returns the engine's rows-changed count, here 2.
        Assert.Equal(2, command.ExecuteNonQuery());

        // NULLS LAST makes the all-NULL row come second.
        command.CommandText = "SELECT * FROM t ORDER BY i NULLS LAST";
        using (var reader = command.ExecuteReader())
        {
            Assert.True(reader.Read());
            Assert.Equal(1, reader.GetInt32(0));
            Assert.Equal("a long text of more than twelve bytes", reader.GetString(1));
            Assert.Equal(12.34m, reader.GetDecimal(2));
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), reader.GetDateTime(3));
            Assert.Equal(Guid.Parse("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11"), reader.GetGuid(4));
            Assert.True(reader.GetBoolean(5));
            Assert.True(reader.Read());
            Assert.True(reader.IsDBNull(0));
            Assert.Equal(DBNull.Value, reader.GetValue(1));
            Assert.Null(reader.GetFieldValue<int?>(0));
            Assert.False(reader.Read());
        }

        command.CommandText = "SELECT count(*) FROM t";
        // count(*) is BIGINT, so the scalar comes back as a long.
        Assert.Equal(2L, command.ExecuteScalar());

        command.CommandText = "SELEC 1";
        var error = Assert.Throws<DuckDBException>(() => command.ExecuteNonQuery());
        Assert.Contains("syntax error", error.Message);

        connection.Close();
        connection.Open();
        command.CommandText = "SELECT 42";
        // SELECT 42 is INTEGER, so the scalar is an int.
        Assert.Equal(42, command.ExecuteScalar());
    }
}
