/*
 * Turns a bound CLR value into the engine value that is bound into a prepared statement.
 */
using System;
using System.Numerics;
using System.Text;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data.PreparedStatement;

/// <summary>
/// Maps each supported CLR type to the matching engine value constructor; any other type is refused
/// with NotSupportedException.
/// </summary>
internal static unsafe class ClrToDuckDBConverter
{
    /// <summary>
    /// Converts an enum to its underlying integer type; a byte-backed enum becomes a byte, which
    /// ToDuckDBValue then creates as uint8.
    /// </summary>
    public static object EnumNumber(object value) => System.Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));

    // The caller destroys the value once it is bound.
    public static IntPtr ToDuckDBValue(object value) => value switch
    {
        bool x => duckdb_create_bool(x),
        sbyte x => duckdb_create_int8(x),
        short x => duckdb_create_int16(x),
        int x => duckdb_create_int32(x),
        long x => duckdb_create_int64(x),
        byte x => duckdb_create_uint8(x),
        ushort x => duckdb_create_uint16(x),
        uint x => duckdb_create_uint32(x),
        ulong x => duckdb_create_uint64(x),
        Int128 x => duckdb_create_hugeint(new DuckDBHugeInt((UInt128)x)),
        UInt128 x => duckdb_create_uhugeint(new DuckDBHugeInt(x)),
        BigInteger x => duckdb_create_hugeint(new DuckDBHugeInt((UInt128)(Int128)x)),
        float x => duckdb_create_float(x),
        double x => duckdb_create_double(x),
        decimal x => duckdb_create_decimal(new DuckDBDecimal(38, x.Scale, new DuckDBHugeInt((UInt128)TypeExtensions.ToUnscaled(x, x.Scale)))),
        Guid x => duckdb_create_uuid(new DuckDBHugeInt(x)),
        string x => FromBytes(Encoding.UTF8.GetBytes(x), false),
        byte[] x => FromBytes(x, true),
        DateTime x => duckdb_create_timestamp(new DuckDBTimestamp(x).Micros),
        DuckDBTimestamp x => duckdb_create_timestamp(x.Micros),
        DateTimeOffset x => duckdb_create_timestamp_tz(new DuckDBTimestamp(x.UtcDateTime).Micros),
        DateOnly x => duckdb_create_date(new DuckDBDateOnly(x).Days),
        DuckDBDateOnly x => duckdb_create_date(x.Days),
        TimeOnly x => duckdb_create_time(new DuckDBTimeOnly(x).Micros),
        DuckDBTimeOnly x => duckdb_create_time(x.Micros),
        TimeSpan x => duckdb_create_interval(DuckDBInterval.FromTimeSpan(x)),
        _ => throw new NotSupportedException($"A parameter value of type {value.GetType().Name} cannot be bound.")
    };

    /// <summary>
    /// Strings arrive here already UTF-8 encoded; blob selects BLOB over VARCHAR for the same
    /// bytes.
    /// </summary>
    private static IntPtr FromBytes(byte[] bytes, bool blob)
    {
        // Pinning keeps the array in place during the native call; for an empty array, fixed
        // yields a null pointer, which is passed with length 0.
        fixed (byte* pointer = bytes)
        {
            // The length is passed explicitly, so the bytes need no terminator and may contain
            // zero bytes.
            return blob ? duckdb_create_blob(pointer, (ulong)bytes.Length) : duckdb_create_varchar_length(pointer, (ulong)bytes.Length);
        }
    }
}
