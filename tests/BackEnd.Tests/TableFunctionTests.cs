/*
 * Registers table functions built from two delegates. One produces the source items, taking SQL
 * arguments if declared, and the other projects each item to an anonymous object whose properties
 * become the columns. The tests check column names and projection, large row counts from lists,
 * arrays and lazy sequences, argument passing, and failures surfacing as DuckDBException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DuckDB.NET.Data;

namespace BackEnd.Tests;

public class TableFunctionTests
{
    /// <summary>
    /// The source item type; only the projection decides which of its members become columns.
    /// </summary>
    private record Person(int Id, string Name);

    private static DuckDBConnection Open()
    {
        var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns the column names through names, in result order, and each row as a new array filled
    /// by GetValues.
    /// </summary>
    private static List<object[]> Rows(DuckDBConnection connection, string sql, out string[] names)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    [Fact]
    public void ReturnsTheProjectedColumnsOfEachRow()
    {
        using var connection = Open();
        // The second name is longer than twelve bytes, so both short and longer strings are read
        // back.
        var people = new List<Person> { new(1, "Ada"), new(2, "a name longer than twelve bytes") };
        // The anonymous type's property names, Id and Name, become the column names in declaration
        // order.
        connection.RegisterTableFunction("people", () => people, p => new { p.Id, p.Name });

        var rows = Rows(connection, "SELECT * FROM people() ORDER BY Id", out var names);
        Assert.Equal(new[] { "Id", "Name" }, names);
        Assert.Equal(new object[] { 1, "Ada" }, rows[0]);
        Assert.Equal(new object[] { 2, "a name longer than twelve bytes" }, rows[1]);

        // Selecting only Name yields just that one column.
        rows = Rows(connection, "SELECT Name FROM people() ORDER BY Name", out names);
        Assert.Equal(new[] { "Name" }, names);
        Assert.Equal(new[] { "Ada", "a name longer than twelve bytes" }, rows.Select(row => (string)row[0]));
    }

    [Fact]
    public void StreamsManyRowsFromListsArraysAndSequences()
    {
        using var connection = Open();
        // The type arguments are the SQL argument type, the item type and the projected row type.
        connection.RegisterTableFunction<int, int, object>("from_list", n => Enumerable.Range(0, n).ToList(), n => new { Value = n });
        connection.RegisterTableFunction<int, int, object>("from_array", n => Enumerable.Range(0, n).ToArray(), n => new { Value = n });
        connection.RegisterTableFunction<int, int, object>("from_sequence", Sequence, n => new { Value = n });

        foreach (var name in new[] { "from_list", "from_array", "from_sequence" })
        {
            // 5000 rows span more than one 2048-row chunk. The sum of 0 through 4999 is 4999 *
            // 5000 / 2 = 12497500, and count(*) comes back as a long.
            var rows = Rows(connection, $"SELECT count(*), sum(Value)::BIGINT FROM {name}(5000)", out _);
            Assert.Equal(new object[] { 5000L, 12497500L }, rows[0]);
        }

        // A lazy iterator that is neither a list nor an array, so this source is covered only
        // through plain enumeration.
        static IEnumerable<int> Sequence(int n)
        {
            for (var i = 0; i < n; i++)
            {
                yield return i;
            }
        }
    }

    [Fact]
    public void PassesEveryArgumentToTheDataDelegate()
    {
        using var connection = Open();
        // Both SQL arguments reach the data delegate in order: 'ab' repeated 3 times.
        connection.RegisterTableFunction<string, int, string, object>("repeat_text", (text, times) => Enumerable.Repeat(text, times), s => new { Text = s });

        var rows = Rows(connection, "SELECT Text FROM repeat_text('ab', 3)", out _);
        Assert.Equal(new[] { "ab", "ab", "ab" }, rows.Select(row => (string)row[0]));
    }

    [Fact]
    public void FailsTheQueryWhenTheRowsCannotBeRead()
    {
        using var connection = Open();
        connection.RegisterTableFunction<int, int, object>("broken", n => throw new InvalidOperationException("no rows today"), n => new { Value = n });
        var growing = Enumerable.Range(0, 5000).ToList();
        // The projection appends to the same list that supplies the rows, so reading changes the
        // source while it is being enumerated.
        connection.RegisterTableFunction("growing", () => growing, n => new { Value = Grow(growing, n) });

        var error = Assert.Throws<DuckDBException>(() => Rows(connection, "SELECT * FROM broken(1)", out _));
        Assert.Contains("no rows today", error.Message);
        error = Assert.Throws<DuckDBException>(() => Rows(connection, "SELECT * FROM growing()", out _));
        // The list's modification error is expected to fail the query rather than be swallowed.
        Assert.Contains("Collection was modified", error.Message);
    }

    /// <summary>
    /// Appends the value to the list and returns it unchanged, so the column still equals the item.
    /// </summary>
    private static int Grow(List<int> rows, int value)
    {
        rows.Add(value);
        return value;
    }
}
