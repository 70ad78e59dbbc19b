/*
 * Streams rows from an in-memory sequence into the database's column writers one batch at a time.
 * Create chooses a scan by the sequence's runtime type: arrays and plain List<T> instances are
 * read as span slices behind a position cursor, and any other sequence is walked with its
 * enumerator. The caller calls Fill repeatedly until it returns 0 and then disposes the scan. Each
 * write callback receives the row, the writers and the row's index within the current batch, which
 * restarts at 0 on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DuckDB.NET.Data.DataChunk.Writer;

namespace DuckDB.NET.Data.Functions;

internal abstract class TableFunctionScan : IDisposable
{
    // Writes up to maxRows rows; returns the number of rows written (0 = exhausted).
    public abstract ulong Fill(VectorDataWriterBase[] writers, ulong maxRows);

    public virtual void Dispose() { }

    /// <summary>
    /// Only an exact List&lt;T&gt; takes the span path. A subclass of List&lt;T&gt; matches the
    /// type pattern but fails the GetType check, so it is enumerated instead.
    /// </summary>
    public static TableFunctionScan Create<T>(IEnumerable<T> rows, Action<T, VectorDataWriterBase[], ulong> write) =>
        rows switch
        {
            T[] array => new ArrayScan<T>(array, write),
            List<T> list when list.GetType() == typeof(List<T>) => new ListScan<T>(list, write),
            _ => new EnumeratorScan<T>(rows.GetEnumerator(), write)
        };

    private sealed class ArrayScan<T>(T[] rows, Action<T, VectorDataWriterBase[], ulong> write) : TableFunctionScan
    {
        private int position;

        public override ulong Fill(VectorDataWriterBase[] writers, ulong maxRows)
        {
            // Example: 5 rows with maxRows 2 give batches of 2, 2 and 1. After that, position
            // equals the length, so the span is empty and Fill returns 0.
            var count = (int)Math.Min(maxRows, (ulong)(rows.Length - position));
            var batch = rows.AsSpan(position, count);
            for (var index = 0; index < batch.Length; index++)
            {
                write(batch[index], writers, (ulong)index);
            }

            position += count;
            return (ulong)count;
        }
    }

    private sealed class ListScan<T>(List<T> rows, Action<T, VectorDataWriterBase[], ulong> write) : TableFunctionScan
    {
        private readonly int count = rows.Count;
        private int position;

        public override ulong Fill(VectorDataWriterBase[] writers, ulong maxRows)
        {
            // The count captured at construction is compared before and after the callbacks, so a
            // batch fails if rows are added or removed during it, even from inside a write
            // callback.
            ThrowIfChanged();
            var batch = CollectionsMarshal.AsSpan(rows).Slice(position, (int)Math.Min(maxRows, (ulong)(count - position)));
            for (var index = 0; index < batch.Length; index++)
            {
                write(batch[index], writers, (ulong)index);
            }

            ThrowIfChanged();
            position += batch.Length;
            return (ulong)batch.Length;
        }

        // AsSpan is a fixed view, so the buffer must not grow between batches.
        private void ThrowIfChanged()
        {
            if (rows.Count != count)
            {
                throw new InvalidOperationException("Collection was modified; the rows of a table function cannot be added or removed while it is read.");
            }
        }
    }

    private sealed class EnumeratorScan<T>(IEnumerator<T> rows, Action<T, VectorDataWriterBase[], ulong> write) : TableFunctionScan
    {
        public override ulong Fill(VectorDataWriterBase[] writers, ulong maxRows)
        {
            ulong written = 0;
            // The row limit is tested before MoveNext so that a full batch does not advance the
            // enumerator past a row it would then never write.
            while (written < maxRows && rows.MoveNext())
            {
                write(rows.Current, writers, written++);
            }

            return written;
        }

        public override void Dispose() => rows.Dispose();
    }
}
