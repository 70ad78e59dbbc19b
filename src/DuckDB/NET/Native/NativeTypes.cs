/*
 * Handles and value structs of the engine's C API, laid out as duckdb.h declares them.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DuckDB.NET.Native;

/// <summary>
/// The engine's connection handle; disconnects when released.
/// </summary>
internal sealed class DuckDBNativeConnection() : SafeHandleZeroOrMinusOneIsInvalid(true)
{
    protected override bool ReleaseHandle()
    {
        NativeMethods.duckdb_disconnect(ref handle);
        return true;
    }
}

/// <summary>
/// The engine's logical type handle; destroyed when released.
/// </summary>
internal sealed class DuckDBLogicalType() : SafeHandleZeroOrMinusOneIsInvalid(true)
{
    protected override bool ReleaseHandle()
    {
        NativeMethods.duckdb_destroy_logical_type(ref handle);
        return true;
    }
}

/// <summary>
/// duckdb_result: its fields are the engine's own and are only passed back to it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DuckDBResult
{
    private ulong columnCount, rowCount, rowsChanged;
    private IntPtr columns, errorMessage, internalData;
}

/// <summary>
/// duckdb_hugeint and duckdb_uhugeint: the lower and upper 64 bits of a 128-bit integer.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct DuckDBHugeInt(ulong Lower, ulong Upper)
{
    public DuckDBHugeInt(UInt128 value) : this((ulong)value, (ulong)(value >> 64)) { }

    // A UUID's 16 bytes, read big-endian, as an unsigned 128-bit number.
    public DuckDBHugeInt(Guid value) : this(UInt128Of(value)) { }

    // The engine stores a UUID with its top bit flipped, so that UUIDs sort as signed numbers.
    public DuckDBHugeInt FlipTopBit() => this with { Upper = Upper ^ (1UL << 63) };

    public UInt128 ToUInt128() => ((UInt128)Upper << 64) | Lower;

    public Guid ToGuid()
    {
        Span<byte> bytes = stackalloc byte[16];
        BinaryPrimitives.WriteUInt128BigEndian(bytes, ToUInt128());
        return new Guid(bytes, bigEndian: true);
    }

    private static UInt128 UInt128Of(Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        value.TryWriteBytes(bytes, bigEndian: true, out _);
        return BinaryPrimitives.ReadUInt128BigEndian(bytes);
    }
}

[StructLayout(LayoutKind.Sequential)]
internal readonly record struct DuckDBDecimal(byte Width, byte Scale, DuckDBHugeInt Value);

/// <summary>
/// duckdb_interval: months, days and microseconds, kept apart as the engine keeps them.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal readonly record struct DuckDBInterval(int Months, int Days, long Micros)
{
    public static DuckDBInterval FromTimeSpan(TimeSpan value) => new(0, value.Days, (value.Ticks % TimeSpan.TicksPerDay) / 10);

    public TimeSpan ToTimeSpan() => TimeSpan.FromDays(Months * 30L + Days) + TimeSpan.FromTicks(Micros * 10);
}

/// <summary>
/// A DATE: days since 1970-01-01.
/// </summary>
public readonly record struct DuckDBDateOnly(int Days)
{
    private static readonly int Epoch = DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber;

    public DuckDBDateOnly(DateOnly date) : this(date.DayNumber - Epoch) { }

    public DateOnly ToDateOnly() => DateOnly.FromDayNumber(Days + Epoch);
}

/// <summary>
/// A TIME: microseconds since midnight.
/// </summary>
public readonly record struct DuckDBTimeOnly(long Micros)
{
    public DuckDBTimeOnly(TimeOnly time) : this(time.Ticks / 10) { }

    public TimeOnly ToTimeOnly() => new(Micros * 10);
}

/// <summary>
/// A TIMESTAMP: microseconds since 1970-01-01 00:00.
/// </summary>
public readonly record struct DuckDBTimestamp(long Micros)
{
    public DuckDBTimestamp(DateTime time) : this((time.Ticks - DateTime.UnixEpoch.Ticks) / 10) { }

    public DateTime ToDateTime() => new(DateTime.UnixEpoch.Ticks + Micros * 10);
}
