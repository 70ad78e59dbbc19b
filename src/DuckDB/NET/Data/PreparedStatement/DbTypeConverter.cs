/*
 * Checks a parameter value against the DbType the caller set and returns it unchanged or converted
 * to the matching CLR type, or throws InvalidCastException. Convert picks a helper by DbType.
 * Numbers, text, dates, times and timestamps each have their own helper, and bool, Guid and byte[]
 * are checked inline. Every refusal goes through Refuse, which builds a message naming the value's
 * type, the wanted type, the parameter label and the DbType. The DuckDB type only changes how
 * TimeSpan and DateTime are handled for Time and DateTimeOffset.
 */
using System;
using System.Data;
using System.Numerics;
using System.Runtime.CompilerServices;
using DuckDB.NET.Native;

namespace DuckDB.NET.Data.PreparedStatement;

// Converts a parameter value into the CLR type asked for by its explicit DbType.
// A value that can be read as that type converts; a value that cannot is refused.
internal static partial class DbTypeConverter
{
    /// <summary>
    /// Currency shares decimal and DateTime2 shares DateTime. DbTypes with no arm, such as Object,
    /// skip all checks.
    /// </summary>
    public static object Convert(object item, DbType dbType, DuckDBType duckDBType, ParameterLabel parameter)
    {
        // Bundles what the helpers need for their checks and for the error message, so each helper
        // takes one argument for it.
        var target = new Target(dbType, duckDBType, parameter);

        return dbType switch
        {
            DbType.SByte => ToNumber<sbyte>(item, target),
            DbType.Int16 => ToNumber<short>(item, target),
            DbType.Int32 => ToNumber<int>(item, target),
            DbType.Int64 => ToNumber<long>(item, target),

            DbType.Byte => ToNumber<byte>(item, target),
            DbType.UInt16 => ToNumber<ushort>(item, target),
            DbType.UInt32 => ToNumber<uint>(item, target),
            DbType.UInt64 => ToNumber<ulong>(item, target),

            // Int128 and UInt128 pass through unchanged; anything else is read as a BigInteger.
            DbType.VarNumeric => item is Int128 or UInt128 ? item : ToNumber<BigInteger>(item, target),

            DbType.Single => ToNumber<float>(item, target),
            DbType.Double => ToNumber<double>(item, target),
            DbType.Currency or
            DbType.Decimal => ToNumber<decimal>(item, target),

            DbType.AnsiString or
            DbType.String or
            DbType.AnsiStringFixedLength or
            DbType.StringFixedLength or
            DbType.Xml => ToText(item, target),

            DbType.Boolean => item is bool ? item : throw Refuse(item, target, typeof(bool)),
            DbType.Guid => item is Guid ? item : throw Refuse(item, target, typeof(Guid)),
            DbType.Binary => item is byte[] ? item : throw Refuse(item, target, typeof(byte[])),

            DbType.Date => ToDate(item, target),
            DbType.Time => ToTime(item, target),
            DbType.DateTime or
            DbType.DateTime2 => ToTimestamp(item, target),
            DbType.DateTimeOffset => ToTimestampWithTimeZone(item, target),

            // Any other DbType passes the value through.
            _ => item
        };
    }

    // An enum is read as its underlying number when an integer type is asked for.
    private static object ToNumber<T>(object item, Target target, object? value = null) where T : struct, INumberBase<T>
    {
        // On the enum path the original enum arrives here as value while item is its number, so
        // the enum is what gets carried along to Convert; on a direct call both are the same
        // object.
        value ??= item;

        // The T arm comes first, so a value already of the wanted type is returned as-is. Enum
        // comes after every numeric type, and any other type is refused.
        return item switch
        {
            T _ => item,
            sbyte y => Convert<sbyte, T>(y, value, target),
            byte y => Convert<byte, T>(y, value, target),
            short y => Convert<short, T>(y, value, target),
            ushort y => Convert<ushort, T>(y, value, target),
            int y => Convert<int, T>(y, value, target),
            uint y => Convert<uint, T>(y, value, target),
            long y => Convert<long, T>(y, value, target),
            ulong y => Convert<ulong, T>(y, value, target),
            Int128 y => Convert<Int128, T>(y, value, target),
            UInt128 y => Convert<UInt128, T>(y, value, target),
            BigInteger y => Convert<BigInteger, T>(y, value, target),
            nint y => Convert<nint, T>(y, value, target),
            nuint y => Convert<nuint, T>(y, value, target),
            Half y => Convert<Half, T>(y, value, target),
            float y => Convert<float, T>(y, value, target),
            double y => Convert<double, T>(y, value, target),
            decimal y => Convert<decimal, T>(y, value, target),

            Enum when IsInteger<T>() => ToNumber<T>(ClrToDuckDBConverter.EnumNumber(item), target, item),

            _ => throw Refuse(item, target, typeof(T))
        };
    }

    /// <summary>
    /// Only float, double and decimal count as non-integers, so BigInteger from VarNumeric counts
    /// as an integer; an enum bound as DbType.Double is refused.
    /// </summary>
    private static bool IsInteger<T>() =>
        typeof(T) != typeof(float) &&
        typeof(T) != typeof(double) &&
        typeof(T) != typeof(decimal);

    /// <summary>
    /// A char becomes a one-character string; other types, including char arrays, are refused.
    /// </summary>
    private static object ToText(object item, Target target) => item switch
    {
        string => item,
        char y => y.ToString(),
        _ => throw Refuse(item, target, typeof(string))
    };

    /// <summary>
    /// A DateTime keeps only its date and its time of day is dropped.
    /// </summary>
    private static object ToDate(object item, Target target) => item switch
    {
        DateOnly or DuckDBDateOnly => item,
        DateTime dateTime => DateOnly.FromDateTime(dateTime),
        _ => throw Refuse(item, target, typeof(DateOnly))
    };

    // A TimeSpan may span more than a day or be negative, so it is refused
    // when it has no time of day to give.
    private static object ToTime(object item, Target target) => item switch
    {
        TimeOnly or DuckDBTimeOnly => item,

        // A TimeSpan bound to an INTERVAL passes through unchanged.
        TimeSpan when target.DuckDBType == DuckDBType.Interval => item,

        TimeSpan time => time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)
            ? TimeOnly.FromTimeSpan(time)
            : throw Refuse(item, target, typeof(TimeOnly), Reason.OutOfRange),

        DateTime dateTime => TimeOnly.FromDateTime(dateTime),

        _ => throw Refuse(item, target, typeof(TimeOnly))
    };

    // A TIMESTAMP carries no zone, and neither does a DateTime.
    private static object ToTimestamp(object item, Target target) => item switch
    {
        DateTime or DuckDBTimestamp => item,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        _ => throw Refuse(item, target, typeof(DateTime))
    };

    // With no DuckDB type known, a DateTime is taken as UTC; otherwise it passes through.
    private static object ToTimestampWithTimeZone(object item, Target target) => item switch
    {
        DateTimeOffset => item,
        DateTime dateTime when target.DuckDBType == DuckDBType.Invalid => new DateTimeOffset(dateTime.Ticks, TimeSpan.Zero),
        DateTime => item,
        _ => throw Refuse(item, target, typeof(DateTimeOffset))
    };

    #region exceptions

    /// <summary>
    /// Returns the exception rather than throwing it, so switch arms can write throw Refuse(...) as
    /// an expression.
    /// </summary>
    private static InvalidCastException Refuse(object item, Target target, Type type,
        Reason reason = Reason.Type)
    {
        // The hint about removing the DbType appears only for a plain type refusal of a string.
        string detail = reason switch
        {
            Reason.Fraction => ": the value has a non-zero fractional part",
            Reason.OutOfRange => ": the value is out of range",
            _ => item is string ? ". Remove the DbType to let DuckDB convert the text, or parse the value first" : ""
        };

        // A string bound to an unnamed second parameter as DbType.Int32 gives "Cannot cast from
        // String to Int32 for parameter $2 (DbType.Int32)" followed by the hint.
        return new InvalidCastException($"Cannot cast from {Name(item.GetType())} to {type.Name} for parameter {target.Parameter} (DbType.{target.DbType}){detail}");
    }

    // A type's name with its generic arguments inside angle brackets, e.g. 'Nullable<Int128>'.
    private static string Name(Type type)
    {
        string name = type.Name;
        // The backtick marks the generic arity, as in "Dictionary`2", whose marker index is 10.
        int marker = name.IndexOf('`');

        // Arguments are named through this same method, so nested generics print fully, for
        // example "Dictionary<String, List<Int32>>".
        return type.IsGenericType && marker > 0
            ? name[..marker] + "<" + string.Join(", ", Array.ConvertAll(type.GetGenericArguments(), Name)) + ">"
            : name;
    }

    /// <summary>
    /// Chooses which detail text Refuse appends to the message.
    /// </summary>
    private enum Reason
    {
        Type,

        Fraction,

        OutOfRange
    };

    /// <summary>
    /// DuckDBType is Invalid when no DuckDB type is known, which ToTimestampWithTimeZone checks.
    /// </summary>
    private readonly record struct Target(DbType DbType, DuckDBType DuckDBType, ParameterLabel Parameter);

    #endregion
}

/// <summary>
/// Names a parameter in error messages by name or by position.
/// </summary>
internal readonly record struct ParameterLabel(long Index, string Name)
{
    /// <summary>
    /// An unnamed parameter at index 3 prints as $3, and a named one prints as its name in double
    /// quotes.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name) ? $"${Index}" : $"\"{Name}\"";
}
