/*
 * P/Invoke declarations for the parts of the engine's C API (duckdb.h) that this library calls.
 * Names follow the C API so that each one can be looked up in the header.
 */
using System;
using System.Runtime.InteropServices;

namespace DuckDB.NET.Native;

/// <summary>
/// Every import binds to the native library named "duckdb", which the runtime probes for with its
/// platform prefix and extension.
/// </summary>
internal static unsafe class NativeMethods
{
    private const string Lib = "duckdb";

    /// <summary>
    /// A null path opens an in-memory database; the int result is duckdb_state, where 0 means
    /// success and any other value an error, and an error string returned through error is freed
    /// with duckdb_free.
    /// </summary>
    [DllImport(Lib)] public static extern int duckdb_open_ext(string? path, out IntPtr database, IntPtr config, out IntPtr error);
    /// <summary>
    /// Takes the handle by ref so that the engine can zero it once it is closed.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_close(ref IntPtr database);
    /// <summary>
    /// The connection comes back as a SafeHandle, whose release calls duckdb_disconnect.
    /// </summary>
    [DllImport(Lib)] public static extern int duckdb_connect(IntPtr database, out DuckDBNativeConnection connection);
    [DllImport(Lib)] public static extern void duckdb_disconnect(ref IntPtr connection);
    /// <summary>
    /// The version string belongs to the engine, so it is read with Text and not freed.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_library_version();
    /// <summary>
    /// Frees memory the engine allocated for the caller, such as duckdb_get_varchar results;
    /// TakeText relies on it.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_free(IntPtr pointer);

    /// <summary>
    /// The statement must be destroyed with duckdb_destroy_prepare even when preparing fails.
    /// </summary>
    [DllImport(Lib)] public static extern int duckdb_prepare(DuckDBNativeConnection connection, string query, out IntPtr statement);
    /// <summary>
    /// The error text belongs to the statement, so it stays valid only until the statement is
    /// destroyed.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_prepare_error(IntPtr statement);
    [DllImport(Lib)] public static extern void duckdb_destroy_prepare(ref IntPtr statement);
    [DllImport(Lib)] public static extern DuckDBType duckdb_param_type(IntPtr statement, ulong index);
    /// <summary>
    /// Parameter indexes in the C API start at 1.
    /// </summary>
    [DllImport(Lib)] public static extern int duckdb_bind_parameter_index(IntPtr statement, out ulong index, string name);
    /// <summary>
    /// The value is not taken over; the caller destroys it after binding, as ToDuckDBValue's
    /// callers do.
    /// </summary>
    [DllImport(Lib)] public static extern int duckdb_bind_value(IntPtr statement, ulong index, IntPtr value);
    [DllImport(Lib)] public static extern int duckdb_bind_null(IntPtr statement, ulong index);
    /// <summary>
    /// The result must be destroyed with duckdb_destroy_result even when execution fails.
    /// </summary>
    [DllImport(Lib)] public static extern int duckdb_execute_prepared(IntPtr statement, out DuckDBResult result);

    /// <summary>
    /// Result accessors take the struct by ref so that the engine's own fields are read in place,
    /// not copied.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_result_error(ref DuckDBResult result);
    [DllImport(Lib)] public static extern void duckdb_destroy_result(ref DuckDBResult result);
    [DllImport(Lib)] public static extern ulong duckdb_column_count(ref DuckDBResult result);
    [DllImport(Lib)] public static extern IntPtr duckdb_column_name(ref DuckDBResult result, ulong column);
    [DllImport(Lib)] public static extern DuckDBType duckdb_column_type(ref DuckDBResult result, ulong column);
    [DllImport(Lib)] public static extern ulong duckdb_rows_changed(ref DuckDBResult result);
    /// <summary>
    /// Returns a zero pointer once no chunks remain; each chunk returned is freed with
    /// duckdb_destroy_data_chunk.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_fetch_chunk(DuckDBResult result);

    [DllImport(Lib)] public static extern ulong duckdb_data_chunk_get_size(IntPtr chunk);
    /// <summary>
    /// Execute uses this to report how many rows it filled.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_data_chunk_set_size(IntPtr chunk, ulong size);
    [DllImport(Lib)] public static extern ulong duckdb_data_chunk_get_column_count(IntPtr chunk);
    [DllImport(Lib)] public static extern IntPtr duckdb_data_chunk_get_vector(IntPtr chunk, ulong column);
    [DllImport(Lib)] public static extern void duckdb_destroy_data_chunk(ref IntPtr chunk);
    /// <summary>
    /// The largest number of rows a chunk can hold; Execute never fills more than this.
    /// </summary>
    [DllImport(Lib)] public static extern ulong duckdb_vector_size();
    [DllImport(Lib)] public static extern void* duckdb_vector_get_data(IntPtr vector);
    /// <summary>
    /// Returns one bit per row, set when the row is valid; the mask can be null until
    /// duckdb_vector_ensure_validity_writable creates it.
    /// </summary>
    [DllImport(Lib)] public static extern ulong* duckdb_vector_get_validity(IntPtr vector);
    [DllImport(Lib)] public static extern DuckDBLogicalType duckdb_vector_get_column_type(IntPtr vector);
    [DllImport(Lib)] public static extern void duckdb_vector_ensure_validity_writable(IntPtr vector);
    /// <summary>
    /// Copies length bytes into the vector, so the buffer may be released right after the call.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_vector_assign_string_element_len(IntPtr vector, ulong index, byte* text, ulong length);

    /// <summary>
    /// Logical types come back as SafeHandles; Register and Bind dispose them with using once they
    /// have been passed on.
    /// </summary>
    [DllImport(Lib)] public static extern DuckDBLogicalType duckdb_create_logical_type(DuckDBType type);
    [DllImport(Lib)] public static extern DuckDBLogicalType duckdb_create_decimal_type(byte width, byte scale);
    [DllImport(Lib)] public static extern DuckDBType duckdb_get_type_id(DuckDBLogicalType type);
    [DllImport(Lib)] public static extern byte duckdb_decimal_scale(DuckDBLogicalType type);
    [DllImport(Lib)] public static extern DuckDBType duckdb_decimal_internal_type(DuckDBLogicalType type);
    /// <summary>
    /// Takes ref IntPtr because DuckDBLogicalType.ReleaseHandle passes its raw handle field here.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_destroy_logical_type(ref IntPtr type);

    /// <summary>
    /// Each duckdb_create_* call returns a new value that must be released with
    /// duckdb_destroy_value.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_create_bool(bool value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_int8(sbyte value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_int16(short value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_int32(int value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_int64(long value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_uint8(byte value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_uint16(ushort value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_uint32(uint value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_uint64(ulong value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_hugeint(DuckDBHugeInt value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_uhugeint(DuckDBHugeInt value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_uuid(DuckDBHugeInt value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_decimal(DuckDBDecimal value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_float(float value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_double(double value);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_date(int days);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_time(long micros);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_timestamp(long micros);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_timestamp_tz(long micros);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_interval(DuckDBInterval value);
    /// <summary>
    /// The length is explicit, so text needs no terminating zero; ClrToDuckDBConverter.FromBytes
    /// passes UTF-8 bytes.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_create_varchar_length(byte* text, ulong length);
    [DllImport(Lib)] public static extern IntPtr duckdb_create_blob(byte* data, ulong length);
    [DllImport(Lib)] public static extern void duckdb_destroy_value(ref IntPtr value);
    /// <summary>
    /// The duckdb_get_* getters convert the value to the requested C type; Argument chooses one by
    /// T.
    /// </summary>
    [DllImport(Lib)] public static extern bool duckdb_get_bool(IntPtr value);
    [DllImport(Lib)] public static extern long duckdb_get_int64(IntPtr value);
    [DllImport(Lib)] public static extern double duckdb_get_double(IntPtr value);
    /// <summary>
    /// Returns a newly allocated string that the caller frees, which is why Argument reads it with
    /// TakeText.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_get_varchar(IntPtr value);

    [DllImport(Lib)] public static extern IntPtr duckdb_create_scalar_function();
    [DllImport(Lib)] public static extern void duckdb_destroy_scalar_function(ref IntPtr function);
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_name(IntPtr function, string name);
    [DllImport(Lib)] public static extern void duckdb_scalar_function_add_parameter(IntPtr function, DuckDBLogicalType type);
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_varargs(IntPtr function, DuckDBLogicalType type);
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_return_type(IntPtr function, DuckDBLogicalType type);
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_special_handling(IntPtr function);
    /// <summary>
    /// The engine calls destroy on the extra info once it no longer needs it.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_extra_info(IntPtr function, IntPtr info, delegate* unmanaged<IntPtr, void> destroy);
    /// <summary>
    /// The callback receives the function info, the input chunk and the output vector.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_function(IntPtr function, delegate* unmanaged<IntPtr, IntPtr, IntPtr, void> callback);
    [DllImport(Lib)] public static extern int duckdb_register_scalar_function(DuckDBNativeConnection connection, IntPtr function);
    [DllImport(Lib)] public static extern IntPtr duckdb_scalar_function_get_extra_info(IntPtr info);
    [DllImport(Lib)] public static extern void duckdb_scalar_function_set_error(IntPtr info, string error);

    [DllImport(Lib)] public static extern IntPtr duckdb_create_table_function();
    [DllImport(Lib)] public static extern void duckdb_destroy_table_function(ref IntPtr function);
    [DllImport(Lib)] public static extern void duckdb_table_function_set_name(IntPtr function, string name);
    [DllImport(Lib)] public static extern void duckdb_table_function_add_parameter(IntPtr function, DuckDBLogicalType type);
    /// <summary>
    /// Extra info is shared by every call of the function; TypedTableFunctions stores its
    /// TableFunction here.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_table_function_set_extra_info(IntPtr function, IntPtr info, delegate* unmanaged<IntPtr, void> destroy);
    [DllImport(Lib)] public static extern void duckdb_table_function_set_bind(IntPtr function, delegate* unmanaged<IntPtr, void> bind);
    [DllImport(Lib)] public static extern void duckdb_table_function_set_init(IntPtr function, delegate* unmanaged<IntPtr, void> init);
    /// <summary>
    /// The callback receives the function info and the output chunk it must fill.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_table_function_set_function(IntPtr function, delegate* unmanaged<IntPtr, IntPtr, void> callback);
    [DllImport(Lib)] public static extern void duckdb_table_function_supports_projection_pushdown(IntPtr function, bool pushdown);
    [DllImport(Lib)] public static extern int duckdb_register_table_function(DuckDBNativeConnection connection, IntPtr function);
    [DllImport(Lib)] public static extern IntPtr duckdb_bind_get_extra_info(IntPtr info);
    [DllImport(Lib)] public static extern ulong duckdb_bind_get_parameter_count(IntPtr info);
    /// <summary>
    /// Returns a new value that the caller destroys; Bind does so in its finally.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_bind_get_parameter(IntPtr info, ulong index);
    [DllImport(Lib)] public static extern void duckdb_bind_add_result_column(IntPtr info, string name, DuckDBLogicalType type);
    /// <summary>
    /// The destroy callback frees the bind data when the engine is finished with it.
    /// </summary>
    [DllImport(Lib)] public static extern void duckdb_bind_set_bind_data(IntPtr info, IntPtr data, delegate* unmanaged<IntPtr, void> destroy);
    [DllImport(Lib)] public static extern void duckdb_bind_set_error(IntPtr info, string error);
    [DllImport(Lib)] public static extern IntPtr duckdb_init_get_bind_data(IntPtr info);
    [DllImport(Lib)] public static extern ulong duckdb_init_get_column_count(IntPtr info);
    /// <summary>
    /// Maps the i-th selected column to its index among the columns declared at bind.
    /// </summary>
    [DllImport(Lib)] public static extern ulong duckdb_init_get_column_index(IntPtr info, ulong index);
    [DllImport(Lib)] public static extern void duckdb_init_set_init_data(IntPtr info, IntPtr data, delegate* unmanaged<IntPtr, void> destroy);
    [DllImport(Lib)] public static extern void duckdb_init_set_error(IntPtr info, string error);
    /// <summary>
    /// Returns the data set by duckdb_init_set_init_data; Execute reads its scan from here.
    /// </summary>
    [DllImport(Lib)] public static extern IntPtr duckdb_function_get_init_data(IntPtr info);
    [DllImport(Lib)] public static extern void duckdb_function_set_error(IntPtr info, string error);

    // Reads a string that the engine owns and keeps.
    public static string Text(IntPtr text) => Marshal.PtrToStringUTF8(text) ?? "";

    // Reads a string that the engine hands over, then frees it.
    public static string TakeText(IntPtr text)
    {
        // The string is copied into managed memory first, because the pointer is invalid once
        // duckdb_free runs.
        var result = Text(text);
        duckdb_free(text);
        return result;
    }
}
