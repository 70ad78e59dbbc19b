/*
 * Serves a table function whose rows are untyped objects while keeping a writer slot for every
 * column, even when the query selects only some columns. Each Fill places the supplied writers at
 * their column positions and then enumerates rows in batches.
 */
using System;
using System.Collections;
using DuckDB.NET.Data.DataChunk.Writer;

namespace DuckDB.NET.Data.Functions;

internal sealed class ObjectTableFunctionScan(IEnumerator rows, Action<object, IDuckDBDataWriter[], ulong> write, int[] projected, int columnCount) : TableFunctionScan
{
    private readonly IDuckDBDataWriter[] allWriters = CreateNullDataWriters(columnCount);

    public override ulong Fill(VectorDataWriterBase[] writers, ulong maxRows)
    {
        // writers[i] belongs to column projected[i]. With 4 columns and projected [2, 0], slots 2
        // and 0 receive writers 0 and 1, and slots 1 and 3 keep NullDataWriter.Instance.
        for (var i = 0; i < projected.Length; i++)
        {
            allWriters[projected[i]] = writers[i];
        }

        ulong written = 0;
        while (written < maxRows && rows.MoveNext())
        {
            write(rows.Current, allWriters, written++);
        }

        return written;
    }

    public override void Dispose() => (rows as IDisposable)?.Dispose();

    private static IDuckDBDataWriter[] CreateNullDataWriters(int columnCount)
    {
        var writers = new IDuckDBDataWriter[columnCount];
        Array.Fill<IDuckDBDataWriter>(writers, NullDataWriter.Instance);
        return writers;
    }
}
