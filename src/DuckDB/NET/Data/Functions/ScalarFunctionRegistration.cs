/*
 * Registers a scalar function with the engine. The callback travels as the function's extra info,
 * held by a GCHandle that the engine frees when it drops the function, so it lives as long as the
 * connection's database.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using DuckDB.NET.Data.DataChunk.Reader;
using DuckDB.NET.Data.DataChunk.Writer;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data.Functions;

public sealed class ScalarFunctionOptions
{
    // When true, the engine passes NULL arguments to the function instead of answering NULL itself.
    public bool HandlesNulls { get; init; }
}

internal static unsafe class ScalarFunctionRegistration
{
    public static void Register(DuckDBNativeConnection connection, string name, Action<VectorDataReaderBase[], VectorDataWriterBase, ulong> callback,
        DuckDBLogicalType returnType, bool varargs, ScalarFunctionOptions? options, DuckDBLogicalType[] parameterTypes)
    {
        var function = duckdb_create_scalar_function();
        try
        {
            duckdb_scalar_function_set_name(function, name);
            if (varargs)
            {
                duckdb_scalar_function_set_varargs(function, parameterTypes[0]);
            }
            else
            {
                foreach (var type in parameterTypes)
                {
                    duckdb_scalar_function_add_parameter(function, type);
                }
            }

            duckdb_scalar_function_set_return_type(function, returnType);
            if (options?.HandlesNulls == true)
            {
                duckdb_scalar_function_set_special_handling(function);
            }

            duckdb_scalar_function_set_extra_info(function, Handles.Of(callback), &Handles.Free);
            duckdb_scalar_function_set_function(function, &Execute);
            if (duckdb_register_scalar_function(connection, function) != 0)
            {
                throw new DuckDBException($"Could not register scalar function '{name}'.");
            }
        }
        finally
        {
            duckdb_destroy_scalar_function(ref function);
            returnType.Dispose();
            Array.ForEach(parameterTypes, type => type.Dispose());
        }
    }

    // No exception may cross into the engine: one is reported as the function's error.
    [UnmanagedCallersOnly]
    private static void Execute(IntPtr info, IntPtr input, IntPtr output)
    {
        try
        {
            var callback = Handles.Get<Action<VectorDataReaderBase[], VectorDataWriterBase, ulong>>(duckdb_scalar_function_get_extra_info(info));
            var readers = Enumerable.Range(0, (int)duckdb_data_chunk_get_column_count(input))
                .Select(column => new VectorDataReaderBase(duckdb_data_chunk_get_vector(input, (ulong)column))).ToArray();
            callback(readers, new VectorDataWriterBase(output), duckdb_data_chunk_get_size(input));
        }
        catch (Exception exception)
        {
            duckdb_scalar_function_set_error(info, exception.Message);
        }
    }
}

/// <summary>
/// Hands managed objects to the engine as pointers, and takes them back.
/// </summary>
internal static class Handles
{
    public static IntPtr Of(object target) => GCHandle.ToIntPtr(GCHandle.Alloc(target));

    public static T Get<T>(IntPtr pointer) => (T)GCHandle.FromIntPtr(pointer).Target!;

    // The engine's delete callback: disposes what it is given, when it can, and lets it go.
    [UnmanagedCallersOnly]
    public static void Free(IntPtr pointer)
    {
        var handle = GCHandle.FromIntPtr(pointer);
        (handle.Target as IDisposable)?.Dispose();
        handle.Free();
    }
}
