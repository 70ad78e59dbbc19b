/*
 * Maps CLR types to the engine's types and back, and converts a value between the CLR types that
 * stand for the same engine value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using DuckDB.NET.Native;

namespace DuckDB.NET.Data.Extensions;

/// <summary>
/// Both null and DBNull.Value count as a NULL value.
/// </summary>
internal static class ObjectExtensions
{
    public static bool IsNull(this object? value) => value is null or DBNull;
}

internal static class TypeExtensions
{
    // DECIMAL(38, 18) holds a .NET decimal with up to 20 integer digits.
    public const byte DecimalScale = 18;

    /// <summary>
    /// Keys are exact types, looked up after Nullable&lt;&gt; is unwrapped. BigInteger shares
    /// HUGEINT with Int128, and object maps to ANY.
    /// </summary>
    private static readonly Dictionary<Type, DuckDBType> ClrToDuckDBType = new()
    {
        { typeof(bool), DuckDBType.Boolean },
        { typeof(sbyte), DuckDBType.TinyInt },
        { typeof(short), DuckDBType.SmallInt },
        { typeof(int), DuckDBType.Integer },
        { typeof(long), DuckDBType.BigInt },
        { typeof(byte), DuckDBType.UnsignedTinyInt },
        { typeof(ushort), DuckDBType.UnsignedSmallInt },
        { typeof(uint), DuckDBType.UnsignedInteger },
        { typeof(ulong), DuckDBType.UnsignedBigInt },
        { typeof(Int128), DuckDBType.HugeInt },
        { typeof(UInt128), DuckDBType.UnsignedHugeInt },
        { typeof(BigInteger), DuckDBType.HugeInt },
        { typeof(float), DuckDBType.Float },
        { typeof(double), DuckDBType.Double },
        { typeof(decimal), DuckDBType.Decimal },
        { typeof(Guid), DuckDBType.Uuid },
        { typeof(string), DuckDBType.Varchar },
        { typeof(byte[]), DuckDBType.Blob },
        { typeof(DateTime), DuckDBType.Timestamp },
        { typeof(DuckDBTimestamp), DuckDBType.Timestamp },
        { typeof(DateTimeOffset), DuckDBType.TimestampTz },
        { typeof(TimeSpan), DuckDBType.Interval },
        { typeof(DateOnly), DuckDBType.Date },
        { typeof(DuckDBDateOnly), DuckDBType.Date },
        { typeof(TimeOnly), DuckDBType.Time },
        { typeof(DuckDBTimeOnly), DuckDBType.Time },
        { typeof(object), DuckDBType.Any }
    };

    public static DuckDBLogicalType GetLogicalType<T>() => GetLogicalType(typeof(T));

    /// <summary>
    /// Unmapped types throw NotSupportedException. A decimal always gets DECIMAL(38, 18) rather
    /// than a bare DECIMAL, and int? finds Integer through its underlying type.
    /// </summary>
    public static DuckDBLogicalType GetLogicalType(Type type)
    {
        var duckDBType = ClrToDuckDBType.TryGetValue(Nullable.GetUnderlyingType(type) ?? type, out var found)
            ? found
            : throw new NotSupportedException($"Type '{type.Name}' has no DuckDB type.");
        return duckDBType == DuckDBType.Decimal
            ? NativeMethods.duckdb_create_decimal_type(38, DecimalScale)
            : NativeMethods.duckdb_create_logical_type(duckDBType);
    }

    // The CLR type that a value of the engine's type is read as.
    public static Type ClrType(this DuckDBType type) => type switch
    {
        DuckDBType.Boolean => typeof(bool),
        DuckDBType.TinyInt => typeof(sbyte),
        DuckDBType.SmallInt => typeof(short),
        DuckDBType.Integer => typeof(int),
        DuckDBType.BigInt => typeof(long),
        DuckDBType.UnsignedTinyInt => typeof(byte),
        DuckDBType.UnsignedSmallInt => typeof(ushort),
        DuckDBType.UnsignedInteger => typeof(uint),
        DuckDBType.UnsignedBigInt => typeof(ulong),
        DuckDBType.HugeInt => typeof(Int128),
        DuckDBType.UnsignedHugeInt => typeof(UInt128),
        DuckDBType.Float => typeof(float),
        DuckDBType.Double => typeof(double),
        DuckDBType.Decimal => typeof(decimal),
        DuckDBType.Uuid => typeof(Guid),
        DuckDBType.Varchar => typeof(string),
        DuckDBType.Blob => typeof(byte[]),
        DuckDBType.Date => typeof(DateOnly),
        DuckDBType.Time => typeof(TimeOnly),
        DuckDBType.Interval => typeof(TimeSpan),
        DuckDBType.TimestampTz => typeof(DateTimeOffset),
        DuckDBType.Timestamp or DuckDBType.TimestampS or DuckDBType.TimestampMs or DuckDBType.TimestampNs => typeof(DateTime),
        _ => throw new NotSupportedException($"DuckDB type {type} is not supported.")
    };

    // Converts a value to type (or the type under a Nullable<>), among the CLR types that hold
    // the same engine value.
    public static object ChangeType(object value, Type type)
    {
        // A Nullable<> target converts to its underlying type; the boxed result is the same either
        // way.
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Values already of the target type, or of a subtype of it, come back unchanged.
        if (type.IsInstanceOfType(value))
        {
            return value;
        }

        // Case order matters. The engine's own date and time structs become .NET values first and
        // recurse. A DateOnly headed anywhere but DuckDBDateOnly goes through a midnight DateTime,
        // so DateOnly to DateTimeOffset yields midnight at offset zero. A DateTime becomes a
        // DateTimeOffset from its ticks at offset zero, whatever its Kind. Other numbers reach the
        // 128-bit types through decimal, truncating any fraction, so 2.9 becomes 2.
        return value switch
        {
            DuckDBDateOnly date => ChangeType(date.ToDateOnly(), type),
            DuckDBTimeOnly time => ChangeType(time.ToTimeOnly(), type),
            DuckDBTimestamp timestamp => ChangeType(timestamp.ToDateTime(), type),
            DateOnly date when type == typeof(DuckDBDateOnly) => new DuckDBDateOnly(date),
            DateOnly date => ChangeType(date.ToDateTime(TimeOnly.MinValue), type),
            TimeOnly time when type == typeof(DuckDBTimeOnly) => new DuckDBTimeOnly(time),
            TimeOnly time when type == typeof(TimeSpan) => time.ToTimeSpan(),
            DateTime dateTime when type == typeof(DuckDBTimestamp) => new DuckDBTimestamp(dateTime),
            DateTime dateTime when type == typeof(DateOnly) => DateOnly.FromDateTime(dateTime),
            DateTime dateTime when type == typeof(DateTimeOffset) => new DateTimeOffset(dateTime.Ticks, TimeSpan.Zero),
            DateTimeOffset offset => ChangeType(offset.UtcDateTime, type),
            string text when type == typeof(Guid) => Guid.Parse(text),
            Int128 or UInt128 or BigInteger => FromBigInteger(value switch { Int128 x => x, UInt128 x => x, _ => (BigInteger)value }, type),
            _ when type == typeof(Int128) || type == typeof(UInt128) || type == typeof(BigInteger) =>
                FromBigInteger(new BigInteger(Convert.ToDecimal(value, CultureInfo.InvariantCulture)), type),
            _ => Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Casts to Int128 and UInt128 throw OverflowException when out of range. Any other target goes
    /// through decimal, which also throws beyond its range; for example, an Int128 becomes a long
    /// via decimal and Convert.ChangeType.
    /// </summary>
    private static object FromBigInteger(BigInteger value, Type type) =>
        type == typeof(BigInteger) ? value :
        type == typeof(Int128) ? (Int128)value :
        type == typeof(UInt128) ? (UInt128)value :
        ChangeType((decimal)value, type);

    // The decimal as a whole number of 10^-scale units, rounded to that scale.
    public static Int128 ToUnscaled(decimal value, int scale)
    {
        // Rounds to even at the midpoint, so 1.005 at scale 2 gives 1.00. A value with fewer
        // fraction digits keeps its own scale.
        value = decimal.Round(value, scale);
        var bits = decimal.GetBits(value);
        // The three low words of GetBits form the 96-bit magnitude, without sign.
        Int128 unscaled = (Int128)(((UInt128)(uint)bits[2] << 64) | ((UInt128)(uint)bits[1] << 32) | (uint)bits[0]);
        // Multiplies up to the target scale. For example, 12.5 has magnitude 125 at scale 1 and
        // becomes 12500 at scale 3; Int128 overflow throws.
        for (var digits = (int)value.Scale; digits < scale; digits++)
        {
            unscaled = checked(unscaled * 10);
        }

        // The sign comes from the decimal, since the magnitude was read unsigned.
        return value < 0 ? -unscaled : unscaled;
    }

    // A whole number of 10^-scale units as a decimal, rounded where it has more digits than a
    // decimal holds.
    public static decimal FromUnscaled(Int128 unscaled, int scale)
    {
        var magnitude = (UInt128)Int128.Abs(unscaled);
        // A decimal holds at most 28 fraction digits and a 96-bit magnitude, so digits are dropped
        // with half-up rounding until both limits hold. For example, 123456 at scale 30 becomes
        // 12346 at scale 29, then 1235 at scale 28.
        while (scale > 28 || (magnitude >> 96 != 0 && scale > 0))
        {
            magnitude = (magnitude + 5) / 10;
            scale--;
        }

        // A magnitude still wider than 96 bits at scale 0 cannot be represented. Otherwise, its
        // three 32-bit words and the sign of the input build the decimal.
        return magnitude >> 96 != 0
            ? throw new OverflowException("The DECIMAL value does not fit in a .NET decimal.")
            : new decimal((int)(uint)magnitude, (int)(uint)(magnitude >> 32), (int)(uint)(magnitude >> 64), unscaled < 0, (byte)scale);
    }
}
