/*
 * Walks a result chunk by chunk, reading each column through a VectorDataReaderBase.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Linq;
using DuckDB.NET.Data.DataChunk.Reader;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data;

/// <summary>
/// Owns the result from construction until Close. It fetches one chunk at a time, rebuilds a column
/// reader for each chunk, and answers every getter from the current row of the current chunk.
/// </summary>
public sealed class DuckDBDataReader : DbDataReader
{
    private DuckDBResult result;
    private readonly int recordsAffected;
    private IntPtr chunk;
    /// <summary>
    /// chunkSize is the row count of the current chunk, position is the next row Read will hand
    /// out, and row is the one the getters read.
    /// </summary>
    private ulong chunkSize, position, row;
    private VectorDataReaderBase[] readers = [];
    private bool closed;

    internal DuckDBDataReader(DuckDBResult result)
    {
        this.result = result;
        recordsAffected = (int)duckdb_rows_changed(ref result);
        FieldCount = (int)duckdb_column_count(ref result);
        // Fetches the first chunk up front to learn HasRows, so the first Read uses that chunk
        // without fetching again.
        HasRows = NextChunk();
    }

    public override int FieldCount { get; }

    public override bool HasRows { get; }

    public override int RecordsAffected => recordsAffected;

    public override bool IsClosed => closed;

    public override int Depth => 0;

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read()
    {
        // With a 3-row chunk, Reads return rows 0, 1 and 2, and the fourth Read fetches the next
        // chunk.
        if (position >= chunkSize && !NextChunk())
        {
            return false;
        }

        row = position++;
        return true;
    }

    // Moves to the next chunk that holds rows; false at the end of the result.
    private bool NextChunk()
    {
        do
        {
            // Frees the previous chunk first, which leaves the old column readers pointing into
            // released memory; they are replaced at the end of this method.
            duckdb_destroy_data_chunk(ref chunk);
            // After Close, no more chunks are fetched, so Read returns false.
            chunk = closed ? IntPtr.Zero : duckdb_fetch_chunk(result);
            if (chunk == IntPtr.Zero)
            {
                chunkSize = position = 0;
                return false;
            }

            chunkSize = duckdb_data_chunk_get_size(chunk);
        } while (chunkSize == 0);

        readers = Enumerable.Range(0, FieldCount).Select(column => new VectorDataReaderBase(duckdb_data_chunk_get_vector(chunk, (ulong)column))).ToArray();
        position = 0;
        return true;
    }

    public override bool NextResult() => false;

    public override void Close()
    {
        if (closed)
        {
            return;
        }

        closed = true;
        duckdb_destroy_data_chunk(ref chunk);
        duckdb_destroy_result(ref result);
    }

    public override string GetName(int ordinal) => Text(duckdb_column_name(ref result, (ulong)ordinal));

    public override int GetOrdinal(string name) =>
        Enumerable.Range(0, FieldCount).FirstOrDefault(ordinal => string.Equals(GetName(ordinal), name, StringComparison.OrdinalIgnoreCase), -1) is var ordinal and >= 0
            ? ordinal
            : throw new IndexOutOfRangeException($"No column named '{name}'.");

    public override string GetDataTypeName(int ordinal) => duckdb_column_type(ref result, (ulong)ordinal).ToString();

    public override Type GetFieldType(int ordinal) => duckdb_column_type(ref result, (ulong)ordinal).ClrType();

    /// <summary>
    /// Reads the row the last successful Read moved to, through the current chunk's column readers.
    /// </summary>
    public override bool IsDBNull(int ordinal) => !readers[ordinal].IsValid(row);

    public override object GetValue(int ordinal) => readers[ordinal].GetValue(row);

    /// <summary>
    /// A NULL reads as null for reference and Nullable&lt;&gt; types and throws
    /// InvalidCastException for other value types.
    /// </summary>
    public override T GetFieldValue<T>(int ordinal) => readers[ordinal].GetValue<T>(row);

    public override int GetValues(object[] values)
    {
        // Fills only as many slots as both sides have, so a 2-element array on a 3-column row gets
        // 2.
        var count = Math.Min(values.Length, FieldCount);
        for (var ordinal = 0; ordinal < count; ordinal++)
        {
            values[ordinal] = GetValue(ordinal);
        }

        return count;
    }

    public override bool GetBoolean(int ordinal) => GetFieldValue<bool>(ordinal);
    public override byte GetByte(int ordinal) => GetFieldValue<byte>(ordinal);
    /// <summary>
    /// Returns the first character of the string value; an empty string throws.
    /// </summary>
    public override char GetChar(int ordinal) => GetFieldValue<string>(ordinal)[0];
    public override DateTime GetDateTime(int ordinal) => GetFieldValue<DateTime>(ordinal);
    public override decimal GetDecimal(int ordinal) => GetFieldValue<decimal>(ordinal);
    public override double GetDouble(int ordinal) => GetFieldValue<double>(ordinal);
    public override float GetFloat(int ordinal) => GetFieldValue<float>(ordinal);
    public override Guid GetGuid(int ordinal) => GetFieldValue<Guid>(ordinal);
    public override short GetInt16(int ordinal) => GetFieldValue<short>(ordinal);
    public override int GetInt32(int ordinal) => GetFieldValue<int>(ordinal);
    public override long GetInt64(int ordinal) => GetFieldValue<long>(ordinal);
    public override string GetString(int ordinal) => GetFieldValue<string>(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
    public override IEnumerator GetEnumerator() => new DbEnumerator(this);
}
