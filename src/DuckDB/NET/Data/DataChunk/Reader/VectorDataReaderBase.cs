/*
 * Reads the values of one column vector of a data chunk, by the vector's engine type.
 */
using System;
using System.Text;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data.DataChunk.Reader;

/// <summary>
/// The engine type of a vector; a DECIMAL also has its scale and the integer type that stores it.
/// </summary>
internal readonly record struct VectorType(DuckDBType Type, byte Scale, DuckDBType Storage)
{
    /// <summary>
    /// Reads the column's logical type once. For a DECIMAL it also records the scale and the
    /// integer type that stores it. For any other type, Storage repeats the type and Scale is 0, so
    /// Read switches on Storage only for decimals.
    /// </summary>
    public static VectorType Of(IntPtr vector)
    {
        // The logical type is disposed when the method returns; only the plain values copied out
        // of it are kept.
        using var logical = duckdb_vector_get_column_type(vector);
        var type = duckdb_get_type_id(logical);
        return type == DuckDBType.Decimal
            ? new(type, duckdb_decimal_scale(logical), duckdb_decimal_internal_type(logical))
            : new(type, 0, type);
    }
}

/// <summary>
/// Caches the vector's data and validity pointers at construction, so an instance is tied to the
/// chunk that owns the vector. The data reader builds new instances for each chunk it fetches.
/// </summary>
internal unsafe class VectorDataReaderBase
{
    private readonly void* data;
    /// <summary>
    /// Null means the vector has no mask and every row is valid. Otherwise the mask holds one bit
    /// per row, 64 rows per word.
    /// </summary>
    private readonly ulong* validity;
    private readonly VectorType type;

    /// <summary>
    /// Throws NotSupportedException here, through ClrType, for an engine type with no CLR mapping,
    /// before any value is read.
    /// </summary>
    public VectorDataReaderBase(IntPtr vector)
    {
        data = duckdb_vector_get_data(vector);
        validity = duckdb_vector_get_validity(vector);
        type = VectorType.Of(vector);
        ClrType = type.Type.ClrType();
    }

    public DuckDBType DuckDBType => type.Type;

    public Type ClrType { get; }

    /// <summary>
    /// For example, row 70 tests word 70 / 64 = 1, bit 70 % 64 = 6.
    /// </summary>
    public bool IsValid(ulong offset) => validity == null || (validity[offset / 64] & (1UL << (int)(offset % 64))) != 0;

    public object GetValue(ulong offset) => IsValid(offset) ? Read(offset) : DBNull.Value;

    /// <summary>
    /// Unlike the other overloads, this one reads the slot without consulting the validity mask, so
    /// callers check IsValid first.
    /// </summary>
    public object GetValue(ulong offset, Type targetType) => TypeExtensions.ChangeType(Read(offset), targetType);

    /// <summary>
    /// On a NULL row, a target whose default is null (a reference type or Nullable&lt;&gt;) gets
    /// null, and a value type throws. For example, GetValue&lt;int?&gt; returns null while
    /// GetValue&lt;int&gt; throws InvalidCastException.
    /// </summary>
    public T GetValue<T>(ulong offset) =>
        IsValid(offset) ? ReadValidValue<T>(offset)
        : default(T) is null ? default! : throw new InvalidCastException($"The value is NULL and cannot be read as {typeof(T).Name}.");

    public T ReadValidValue<T>(ulong offset) => (T)TypeExtensions.ChangeType(Read(offset), typeof(T));

    /// <summary>
    /// Reinterprets the data pointer as an array of the type's storage element and indexes it by
    /// row. TIMESTAMP_S and TIMESTAMP_MS values are multiplied by 1,000,000 and 1,000 to reach the
    /// unit the plain TIMESTAMP case passes. TIMESTAMP_NS nanoseconds become 100 ns ticks, so 1,500
    /// ns gives 15 ticks.
    /// </summary>
    private object Read(ulong offset) => type.Type switch
    {
        DuckDBType.Boolean => ((byte*)data)[offset] != 0,
        DuckDBType.TinyInt => ((sbyte*)data)[offset],
        DuckDBType.SmallInt => ((short*)data)[offset],
        DuckDBType.Integer => ((int*)data)[offset],
        DuckDBType.BigInt => ((long*)data)[offset],
        DuckDBType.UnsignedTinyInt => ((byte*)data)[offset],
        DuckDBType.UnsignedSmallInt => ((ushort*)data)[offset],
        DuckDBType.UnsignedInteger => ((uint*)data)[offset],
        DuckDBType.UnsignedBigInt => ((ulong*)data)[offset],
        DuckDBType.HugeInt => (Int128)((DuckDBHugeInt*)data)[offset].ToUInt128(),
        DuckDBType.UnsignedHugeInt => ((DuckDBHugeInt*)data)[offset].ToUInt128(),
        DuckDBType.Float => ((float*)data)[offset],
        DuckDBType.Double => ((double*)data)[offset],
        DuckDBType.Decimal => TypeExtensions.FromUnscaled(type.Storage switch
        {
            DuckDBType.SmallInt => ((short*)data)[offset],
            DuckDBType.Integer => ((int*)data)[offset],
            DuckDBType.BigInt => ((long*)data)[offset],
            _ => (Int128)((DuckDBHugeInt*)data)[offset].ToUInt128()
        }, type.Scale),
        DuckDBType.Uuid => ((DuckDBHugeInt*)data)[offset].FlipTopBit().ToGuid(),
        DuckDBType.Varchar => Encoding.UTF8.GetString(ReadBytes(offset)),
        DuckDBType.Blob => ReadBytes(offset).ToArray(),
        DuckDBType.Date => new DuckDBDateOnly(((int*)data)[offset]).ToDateOnly(),
        DuckDBType.Time => new DuckDBTimeOnly(((long*)data)[offset]).ToTimeOnly(),
        DuckDBType.Interval => ((DuckDBInterval*)data)[offset].ToTimeSpan(),
        DuckDBType.Timestamp => new DuckDBTimestamp(((long*)data)[offset]).ToDateTime(),
        DuckDBType.TimestampS => new DuckDBTimestamp(((long*)data)[offset] * 1_000_000).ToDateTime(),
        DuckDBType.TimestampMs => new DuckDBTimestamp(((long*)data)[offset] * 1_000).ToDateTime(),
        DuckDBType.TimestampNs => DateTime.UnixEpoch.AddTicks(((long*)data)[offset] / 100),
        DuckDBType.TimestampTz => new DateTimeOffset(new DuckDBTimestamp(((long*)data)[offset]).ToDateTime(), TimeSpan.Zero),
        _ => throw new NotSupportedException($"DuckDB type {type.Type} is not supported.")
    };

    // duckdb_string_t: a 4-byte length, then up to 12 bytes inline, or a 4-byte prefix and a pointer.
    private ReadOnlySpan<byte> ReadBytes(ulong offset)
    {
        // Each string slot is 16 bytes: a 4-byte length, then either the bytes themselves or a
        // 4-byte prefix and a pointer at byte 8. A 5-byte "hello" is read inline from byte 4,
        // while a 20-byte string is read through the pointer.
        var text = (byte*)data + offset * 16;
        var length = *(int*)text;
        return new ReadOnlySpan<byte>(length <= 12 ? text + 4 : *(byte**)(text + 8), length);
    }
}
