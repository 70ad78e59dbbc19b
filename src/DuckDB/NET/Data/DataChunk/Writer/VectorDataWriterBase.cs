/*
 * Writes values and NULLs into one output vector, converting each value to the vector's engine type.
 */
using System;
using System.Text;
using DuckDB.NET.Data.DataChunk.Reader;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data.DataChunk.Writer;

/// <summary>
/// Takes one value or NULL per output row index; NullDataWriter fulfils it by discarding both.
/// </summary>
internal interface IDuckDBDataWriter
{
    void WriteNull(ulong index);

    void WriteValue<T>(T value, ulong index);
}

/// <summary>
/// Stands in for a column the query does not select: it discards what it is given.
/// </summary>
internal sealed class NullDataWriter : IDuckDBDataWriter
{
    public static readonly NullDataWriter Instance = new();

    public void WriteNull(ulong index) { }

    public void WriteValue<T>(T value, ulong index) { }
}

/// <summary>
/// Caches the data pointer and the vector's type at construction; the validity mask is fetched
/// again at each NULL write instead.
/// </summary>
internal unsafe class VectorDataWriterBase : IDuckDBDataWriter
{
    private readonly IntPtr vector;
    private readonly void* data;
    private readonly VectorType type;
    private readonly Type clrType;

    public VectorDataWriterBase(IntPtr vector)
    {
        this.vector = vector;
        data = duckdb_vector_get_data(vector);
        type = VectorType.Of(vector);
        clrType = type.Type.ClrType();
    }

    public void WriteNull(ulong index)
    {
        // Has the vector provide a writable validity mask first, since a vector may have none, so
        // the pointer taken next can be written.
        duckdb_vector_ensure_validity_writable(vector);
        // Clears the row's bit; for example, index 70 clears bit 6 of word 1.
        duckdb_vector_get_validity(vector)[index / 64] &= ~(1UL << (int)(index % 64));
    }

    public void WriteValue<T>(T value, ulong index)
    {
        if (value.IsNull())
        {
            WriteNull(index);
            return;
        }

        // Converts to the vector's own CLR type first, so the case for that type is the one that
        // matches. For example, an int written to a BIGINT vector becomes a long and is stored as
        // 8 bytes.
        switch (TypeExtensions.ChangeType(value!, clrType))
        {
            case bool x: Set(index, x); break;
            case sbyte x: Set(index, x); break;
            case short x: Set(index, x); break;
            case int x: Set(index, x); break;
            case long x: Set(index, x); break;
            case byte x: Set(index, x); break;
            case ushort x: Set(index, x); break;
            case uint x: Set(index, x); break;
            case ulong x: Set(index, x); break;
            case Int128 x: Set(index, new DuckDBHugeInt((UInt128)x)); break;
            case UInt128 x: Set(index, new DuckDBHugeInt(x)); break;
            case float x: Set(index, x); break;
            case double x: Set(index, x); break;
            // Scaled to the vector's DECIMAL scale, then stored at the integer width the engine
            // chose for that column.
            case decimal x: WriteDecimal(TypeExtensions.ToUnscaled(x, type.Scale), index); break;
            // Mirrors the top-bit flip the reader applies when it reads a UUID.
            case Guid x: Set(index, new DuckDBHugeInt(x).FlipTopBit()); break;
            // Strings reach the engine as UTF-8 bytes, through the same path as BLOBs.
            case string x: WriteBytes(Encoding.UTF8.GetBytes(x), index); break;
            case byte[] x: WriteBytes(x, index); break;
            case DateOnly x: Set(index, new DuckDBDateOnly(x)); break;
            case TimeOnly x: Set(index, new DuckDBTimeOnly(x)); break;
            case TimeSpan x: Set(index, DuckDBInterval.FromTimeSpan(x)); break;
            case DateTime x: Set(index, new DuckDBTimestamp(x)); break;
            case DateTimeOffset x: Set(index, new DuckDBTimestamp(x.UtcDateTime)); break;
        }
    }

    /// <summary>
    /// There is no bounds check, so index must lie within the vector's slots.
    /// </summary>
    private void Set<TValue>(ulong index, TValue value) where TValue : unmanaged => ((TValue*)data)[index] = value;

    /// <summary>
    /// The checked casts throw OverflowException when the unscaled value exceeds the storage width.
    /// At scale 2 in SMALLINT storage, 123.456 becomes 12346 and fits, but 400.00 becomes 40000 and
    /// throws.
    /// </summary>
    private void WriteDecimal(Int128 unscaled, ulong index)
    {
        switch (type.Storage)
        {
            case DuckDBType.SmallInt: Set(index, checked((short)unscaled)); break;
            case DuckDBType.Integer: Set(index, checked((int)unscaled)); break;
            case DuckDBType.BigInt: Set(index, checked((long)unscaled)); break;
            default: Set(index, new DuckDBHugeInt((UInt128)unscaled)); break;
        }
    }

    private void WriteBytes(byte[] bytes, ulong index)
    {
        // Pins the array so its address stays fixed for the duration of the native call.
        fixed (byte* pointer = bytes)
        {
            duckdb_vector_assign_string_element_len(vector, index, pointer, (ulong)bytes.Length);
        }
    }
}
