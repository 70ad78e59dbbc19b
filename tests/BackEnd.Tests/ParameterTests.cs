/*
 * Checks how DuckDB parameters bind by position and by name, how setting a DbType converts the
 * value before it is bound, and how values that do not fit the DbType raise InvalidCastException.
 * The message names the source type, the target type and the parameter. Every case goes through
 * Scalar, which opens a fresh in-memory database for each call, so no state carries over between
 * assertions.
 */
using System;
using System.Data;
using DuckDB.NET.Data;

namespace BackEnd.Tests;

public class ParameterTests
{
    private enum Level { Low = 3 }

    /// <summary>
    /// Opens its own in-memory connection and adds the parameters in the order given. It returns
    /// the first column of the first row and disposes the command and connection before the caller
    /// sees the value.
    /// </summary>
    private static object? Scalar(string sql, params DuckDBParameter[] parameters)
    {
        using var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(parameter);
        }
        return command.ExecuteScalar();
    }

    /// <summary>
    /// An empty name leaves the parameter unnamed, so it binds by position; the DbType is set after
    /// the value is passed to the constructor.
    /// </summary>
    private static DuckDBParameter Typed(object? value, DbType type, string? name = null) =>
        new(value) { DbType = type, ParameterName = name ?? "" };

    [Fact]
    public void BindsUnnamedNamedAndConvertedValues()
    {
        // An int (3) and a long (4L) add to 7, which comes back as a long.
        Assert.Equal(7L, Scalar("SELECT $1 + $2", new DuckDBParameter(3), new DuckDBParameter(4L)));
        Assert.Equal("x", Scalar("SELECT $name", new DuckDBParameter("name", "x")));
        // DbType.Int32 narrows the long 5L, so typeof reports INTEGER rather than BIGINT.
        Assert.Equal("INTEGER", Scalar("SELECT typeof($1)", Typed(5L, DbType.Int32)));
        // The enum binds as its underlying value 3 and comes back as an int.
        Assert.Equal(3, Scalar("SELECT $1", Typed(Level.Low, DbType.Int32)));
        Assert.Equal("DATE", Scalar("SELECT typeof($1)", Typed(new DateTime(2024, 1, 2, 3, 4, 5), DbType.Date)));
        Assert.Equal("TIME", Scalar("SELECT typeof($1)", Typed(TimeSpan.FromHours(5), DbType.Time)));
        Assert.Equal(true, Scalar("SELECT $1 IS NULL", new DuckDBParameter(DBNull.Value)));
    }

    [Fact]
    public void RefusesValuesThatDoNotFitTheDbType()
    {
        // 1.5 is refused rather than truncated; an unnamed parameter appears in the message as $1.
        var fraction = Assert.Throws<InvalidCastException>(() => Scalar("SELECT $1", Typed(1.5, DbType.Int32)));
        Assert.Equal("Cannot cast from Double to Int32 for parameter $1 (DbType.Int32): the value has a non-zero fractional part", fraction.Message);

        // A named parameter appears quoted in the message; 300 is above the Byte maximum of 255.
        var range = Assert.Throws<InvalidCastException>(() => Scalar("SELECT $b", Typed(300, DbType.Byte, "b")));
        Assert.Equal("Cannot cast from Int32 to Byte for parameter \"b\" (DbType.Byte): the value is out of range", range.Message);

        // The text "12" is not parsed under DbType.Int32. It is reported as $2 because it is the
        // second parameter.
        var text = Assert.Throws<InvalidCastException>(() => Scalar("SELECT $1, $2", new DuckDBParameter(1), Typed("12", DbType.Int32)));
        Assert.EndsWith("parameter $2 (DbType.Int32). Remove the DbType to let DuckDB convert the text, or parse the value first", text.Message);

        // 1e300 is beyond the range of a single-precision float.
        var overflow = Assert.Throws<InvalidCastException>(() => Scalar("SELECT $1", Typed(1e300, DbType.Single)));
        Assert.EndsWith("the value is out of range", overflow.Message);

        // 25 hours is refused under DbType.Time because it exceeds one day.
        var day = Assert.Throws<InvalidCastException>(() => Scalar("SELECT $1", Typed(TimeSpan.FromHours(25), DbType.Time)));
        Assert.EndsWith("the value is out of range", day.Message);

        // The enum converts under Int32 (see above) but is refused under Double.
        Assert.Throws<InvalidCastException>(() => Scalar("SELECT $1", Typed(Level.Low, DbType.Double)));
    }

    [Fact]
    public void ConvertsAcrossKinds()
    {
        Assert.Equal("c", Scalar("SELECT $1", Typed('c', DbType.String)));
        // A DateOnly under DbType.DateTime comes back as a DateTime at midnight.
        Assert.Equal(new DateTime(2024, 1, 2), Scalar("SELECT $1", Typed(new DateOnly(2024, 1, 2), DbType.DateTime)));
        Assert.Equal(2.0, Scalar("SELECT $1", Typed(2m, DbType.Double)));
        // With an explicit ::INTERVAL cast, the 30-hour value under DbType.Time is expected to
        // bind and report INTERVAL, unlike the bare $1 in the refusal test.
        Assert.Equal("INTERVAL", Scalar("SELECT typeof($1::INTERVAL)", Typed(TimeSpan.FromHours(30), DbType.Time)));
    }
}
