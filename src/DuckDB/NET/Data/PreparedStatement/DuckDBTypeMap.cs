/*
 * Maps between CLR types and ADO.NET DbTypes in both directions, using two fixed dictionaries. It
 * can infer a DbType from a bound value's runtime type, or give the CLR type that a DbType
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Numerics;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;

namespace DuckDB.NET.Data.PreparedStatement;

internal static class DuckDBTypeMap
{
    /// <summary>
    /// Lookup is by exact runtime type, with no base types or interfaces. BigInteger, Int128 and
    /// UInt128 all map to VarNumeric, and DuckDBTimestamp maps to DateTime.
    /// </summary>
    private static readonly Dictionary<Type, DbType> ClrToDbTypeMap = new()
    {
        { typeof(bool), DbType.Boolean },
        { typeof(sbyte), DbType.SByte },
        { typeof(short), DbType.Int16 },
        { typeof(int), DbType.Int32 },
        { typeof(long), DbType.Int64 },
        { typeof(float), DbType.Single },
        { typeof(double), DbType.Double },
        { typeof(string), DbType.String },
        { typeof(Guid), DbType.Guid },
        { typeof(decimal), DbType.Decimal },
        { typeof(byte), DbType.Byte },
        { typeof(ushort), DbType.UInt16 },
        { typeof(uint), DbType.UInt32 },
        { typeof(ulong), DbType.UInt64 },
        { typeof(BigInteger), DbType.VarNumeric },
        { typeof(Int128), DbType.VarNumeric },
        { typeof(UInt128), DbType.VarNumeric },

        { typeof(byte[]), DbType.Binary },
        { typeof(DateTime), DbType.DateTime },
        { typeof(DuckDBTimestamp), DbType.DateTime },
        { typeof(DateTimeOffset), DbType.DateTimeOffset },
        { typeof(DuckDBDateOnly), DbType.Date },
        { typeof(DuckDBTimeOnly), DbType.Time },
        { typeof(DateOnly), DbType.Date },
        { typeof(TimeOnly), DbType.Time }
    };

    /// <summary>
    /// This map is not the inverse of the first. VarNumeric gives BigInteger, Currency gives
    /// decimal, and the DuckDB-specific date and time types never come back.
    /// </summary>
    private static readonly Dictionary<DbType, Type> DbTypeToClrMap = new()
    {
        { DbType.SByte, typeof(sbyte) },
        { DbType.Int16, typeof(short) },
        { DbType.Int32, typeof(int) },
        { DbType.Int64, typeof(long) },
        { DbType.Byte, typeof(byte) },
        { DbType.UInt16, typeof(ushort) },
        { DbType.UInt32, typeof(uint) },
        { DbType.UInt64, typeof(ulong) },
        { DbType.VarNumeric, typeof(BigInteger) },
        { DbType.Single, typeof(float) },
        { DbType.Double, typeof(double) },
        { DbType.Decimal, typeof(decimal) },
        { DbType.Currency, typeof(decimal) },
        { DbType.String, typeof(string) },
        { DbType.AnsiString, typeof(string) },
        { DbType.StringFixedLength, typeof(string) },
        { DbType.AnsiStringFixedLength, typeof(string) },
        { DbType.Xml, typeof(string) },
        { DbType.Boolean, typeof(bool) },
        { DbType.Guid, typeof(Guid) },
        { DbType.Binary, typeof(byte[]) },
        { DbType.Date, typeof(DateOnly) },
        { DbType.Time, typeof(TimeOnly) },
        { DbType.DateTime, typeof(DateTime) },
        { DbType.DateTime2, typeof(DateTime) },
        { DbType.DateTimeOffset, typeof(DateTimeOffset) }
    };

    /// <summary>
    /// Values that IsNull reports as null give DbType.Object, and so does any type missing from the
    /// map. An enum also gives Object, because GetType returns the enum type and not its underlying
    /// integer type.
    /// </summary>
    public static DbType GetDbTypeForValue(object? value) =>
        value.IsNull() ? DbType.Object : ClrToDbTypeMap.GetValueOrDefault(value!.GetType(), DbType.Object);

    /// <summary>
    /// Returns null for a DbType with no entry, such as Object.
    /// </summary>
    public static Type? GetClrType(DbType dbType) =>
        DbTypeToClrMap.GetValueOrDefault(dbType);
}
