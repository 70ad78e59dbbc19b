/*
 * Registers .NET delegates as DuckDB scalar functions and checks five behaviours: the delegate
 * runs once per row, NULL handling depends on the delegate's parameter types, variadic and
 * zero-argument functions work, results of several kinds are written back, and exceptions fail the
 * query. Each test opens its own in-memory connection, registers functions on it and reads results
 * through Column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckDB.NET.Data;

namespace BackEnd.Tests;

public class ScalarFunctionTests
{
    /// <summary>
    /// The caller owns the returned open connection and disposes it.
    /// </summary>
    private static DuckDBConnection Open()
    {
        var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Reads only the first column of every row. Database NULL becomes null rather than DBNull, so
    /// expected arrays can use null.
    /// </summary>
    private static List<object?> Column(DuckDBConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var values = new List<object?>();
        while (reader.Read())
        {
            values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0));
        }
        return values;
    }

    [Fact]
    public void CallsTheDelegateForEachRow()
    {
        using var connection = Open();
        // The last type argument is the return type. For i = 0, 1, 2, add(i, 10) yields 10, 11,
        // 12.
        connection.RegisterScalarFunction<int, int, int>("add", (a, b) => a + b);

        Assert.Equal(new object?[] { 10, 11, 12 }, Column(connection, "SELECT add(i::INTEGER, 10) FROM range(3) t(i) ORDER BY i"));
    }

    [Fact]
    public void HandlesNullArgumentsByTheDelegateParameterTypes()
    {
        using var connection = Open();
        // Counts delegate invocations, to show which rows actually reach the delegate.
        var calls = 0;
        connection.RegisterScalarFunction<int, int>("twice", (int x) => { calls++; return x * 2; });
        connection.RegisterScalarFunction<int?, int>("is_missing", (int? x) => x == null ? 1 : 0);
        connection.RegisterScalarFunction<string?, int, int>("length_plus", (s, n) => (s?.Length ?? 0) + n);

        // With a non-nullable int parameter, the NULL row yields NULL without calling the
        // delegate, so only one call is counted across two rows.
        Assert.Equal(new object?[] { 4, null }, Column(connection, "SELECT twice(x) FROM (VALUES (2), (NULL)) v(x) ORDER BY x NULLS LAST"));
        Assert.Equal(1, calls);
        // An int? parameter receives the NULL, so the delegate runs and returns 1 for that row.
        Assert.Equal(new object?[] { 0, 1 }, Column(connection, "SELECT is_missing(x) FROM (VALUES (2), (NULL)) v(x) ORDER BY x NULLS LAST"));
        // A NULL passed to the string? parameter gives length 0, and 0 + 3 = 3.
        Assert.Equal(new object?[] { 3 }, Column(connection, "SELECT length_plus(NULL, 3)"));

        // Here a NULL for the non-nullable Int32 fails the query with a message naming the type,
        // instead of producing a NULL row as twice did.
        var error = Assert.Throws<DuckDBException>(() => Column(connection, "SELECT length_plus('abc', NULL::INTEGER)"));
        Assert.Contains("Scalar function parameter of type 'Int32' received NULL. Use 'Int32?' to handle NULL values.", error.Message);
    }

    [Fact]
    public void TakesAnyNumberOfArgumentsOrNone()
    {
        using var connection = Open();
        // The delegate takes all arguments as one sequence, so any count works: total(1, 2, 3) =
        // 6.
        connection.RegisterScalarFunction<long, long>("total", xs => xs.Sum());
        // With no type arguments the function takes no parameters; 42 comes back as an int.
        connection.RegisterScalarFunction("answer", () => 42);

        Assert.Equal(new object?[] { 1L }, Column(connection, "SELECT total(1)"));
        Assert.Equal(new object?[] { 3L }, Column(connection, "SELECT total(1, 2)"));
        Assert.Equal(new object?[] { 6L }, Column(connection, "SELECT total(1, 2, 3)"));
        Assert.Equal(new object?[] { 42 }, Column(connection, "SELECT answer()"));
    }

    [Fact]
    public void WritesResultsOfEachKind()
    {
        using var connection = Open();
        var guid = Guid.Parse("a0eebc99-9c0b-4ef8-bb6d-6bb9bd380a11");
        // The appended text makes the result longer than DuckDB's twelve-byte inline string size.
        connection.RegisterScalarFunction<string, string>("shout", s => s.ToUpperInvariant() + "! and some more text");
        // A null decimal? result is written as NULL. Ordered by x descending, 2 gives 2 * 1.25 =
        // 2.5, then -1 gives NULL.
        connection.RegisterScalarFunction<int, decimal?>("price", n => n < 0 ? null : n * 1.25m);
        // The time of day 06:30 survives the round trip along with the date.
        connection.RegisterScalarFunction<int, DateTime>("day", n => new DateTime(2024, 1, n, 6, 30, 0));
        connection.RegisterScalarFunction<int, Guid>("id_of", (int _) => guid);

        Assert.Equal(new object?[] { "OSLO! and some more text" }, Column(connection, "SELECT shout('oslo')"));
        Assert.Equal(new object?[] { 2.5m, null }, Column(connection, "SELECT price(x) FROM (VALUES (2), (-1)) v(x) ORDER BY x DESC"));
        Assert.Equal(new object?[] { new DateTime(2024, 1, 3, 6, 30, 0) }, Column(connection, "SELECT day(3)"));
        Assert.Equal(new object?[] { guid }, Column(connection, "SELECT id_of(1)"));
    }

    [Fact]
    public void FailsTheQueryWhenTheDelegateThrows()
    {
        using var connection = Open();
        connection.RegisterScalarFunction<int, int>("broken", (int _) => throw new InvalidOperationException("no value here"));

        // The delegate's exception message is carried into the DuckDBException.
        var error = Assert.Throws<DuckDBException>(() => Column(connection, "SELECT broken(1)"));
        Assert.Contains("no value here", error.Message);
    }
}
