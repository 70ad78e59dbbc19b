/*
 * Registers typed .NET delegates as table functions. Bind calls the data delegate with the call's
 * arguments and declares one result column per member of the projection's new { ... }. Init takes
 * the columns the query selects and starts a TableFunctionScan over the rows; the main function
 * fills each output chunk from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using DuckDB.NET.Data.DataChunk.Writer;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;
using static DuckDB.NET.Native.NativeMethods;

namespace DuckDB.NET.Data.Functions;

/// <summary>
/// Each object handed to the engine (the TableFunction, the rows of a call, the scan of an init)
/// goes through Handles.Of with Handles.Free as its destroy callback, so the engine decides when
/// each is released.
/// </summary>
internal static unsafe class TypedTableFunctions
{
    /// <summary>
    /// With no SQL parameters, the adapter lambda ignores the argument array and no parameter types
    /// are declared.
    /// </summary>
    public static void Register<TData, TProjection>(DuckDBNativeConnection connection, string name, Func<IEnumerable<TData>> dataFunc, Expression<Func<TData, TProjection>> projection) =>
        Register(connection, name, _ => dataFunc(), projection);

    /// <summary>
    /// Argument i is read as Ti, and typeof(Ti) is declared at that same position, so the engine's
    /// parameter list and the reads stay aligned.
    /// </summary>
    public static void Register<T1, TData, TProjection>(DuckDBNativeConnection connection, string name, Func<T1, IEnumerable<TData>> dataFunc, Expression<Func<TData, TProjection>> projection) =>
        Register(connection, name, arguments => dataFunc(Argument<T1>(arguments[0])), projection, typeof(T1));

    public static void Register<T1, T2, TData, TProjection>(DuckDBNativeConnection connection, string name, Func<T1, T2, IEnumerable<TData>> dataFunc, Expression<Func<TData, TProjection>> projection) =>
        Register(connection, name, arguments => dataFunc(Argument<T1>(arguments[0]), Argument<T2>(arguments[1])), projection, typeof(T1), typeof(T2));

    public static void Register<T1, T2, T3, TData, TProjection>(DuckDBNativeConnection connection, string name, Func<T1, T2, T3, IEnumerable<TData>> dataFunc, Expression<Func<TData, TProjection>> projection) =>
        Register(connection, name, arguments => dataFunc(Argument<T1>(arguments[0]), Argument<T2>(arguments[1]), Argument<T3>(arguments[2])), projection, typeof(T1), typeof(T2), typeof(T3));

    public static void Register<T1, T2, T3, T4, TData, TProjection>(DuckDBNativeConnection connection, string name, Func<T1, T2, T3, T4, IEnumerable<TData>> dataFunc, Expression<Func<TData, TProjection>> projection) =>
        Register(connection, name, arguments => dataFunc(Argument<T1>(arguments[0]), Argument<T2>(arguments[1]), Argument<T3>(arguments[2]), Argument<T4>(arguments[3])), projection, typeof(T1), typeof(T2), typeof(T3), typeof(T4));

    private static void Register<TData, TProjection>(DuckDBNativeConnection connection, string name, Func<IntPtr[], IEnumerable<TData>> dataFunc,
        Expression<Func<TData, TProjection>> projection, params Type[] parameterTypes)
    {
        // The projection must be a new { ... } expression; any other body, such as x => x.Name,
        // fails this cast before anything is created in the engine.
        var body = (NewExpression)projection.Body;
        // A column's index is its position in new { ... } and its type is that member expression's
        // type: x => new { x.Id, Upper = x.Name.ToUpper() } gives (0, "Id", int) and (1, "Upper",
        // string).
        var columns = body.Members!.Select((member, index) => new ProjectedColumn(index, member.Name, body.Arguments[index].Type)).ToArray();
        // Compiles one delegate that evaluates every member and boxes the results into an object[]
        // in column order, so Rows.Scan can index it by column index.
        var values = Expression.Lambda<Func<TData, object?[]>>(
            Expression.NewArrayInit(typeof(object), body.Arguments.Select(argument => Expression.Convert(argument, typeof(object)))),
            projection.Parameters).Compile();
        // dataFunc is not called here; Bind calls it once per table function call, with that
        // call's arguments.
        var function = new TableFunction(columns, arguments => new Rows<TData>(dataFunc(arguments), values));

        var tableFunction = duckdb_create_table_function();
        try
        {
            duckdb_table_function_set_name(tableFunction, name);
            foreach (var type in parameterTypes)
            {
                using var logicalType = TypeExtensions.GetLogicalType(type);
                duckdb_table_function_add_parameter(tableFunction, logicalType);
            }

            // Bind reads this TableFunction back through duckdb_bind_get_extra_info.
            duckdb_table_function_set_extra_info(tableFunction, Handles.Of(function), &Handles.Free);
            duckdb_table_function_set_bind(tableFunction, &Bind);
            duckdb_table_function_set_init(tableFunction, &Init);
            duckdb_table_function_set_function(tableFunction, &Execute);
            // With pushdown, Init is told which result columns the query selects, and only those
            // are written.
            duckdb_table_function_supports_projection_pushdown(tableFunction, true);
            // A nonzero duckdb_state means the engine refused the registration.
            if (duckdb_register_table_function(connection, tableFunction) != 0)
            {
                throw new DuckDBException($"Could not register table function '{name}'.");
            }
        }
        finally
        {
            // Runs after success and failure alike, so the local handle is destroyed in both
            // cases.
            duckdb_destroy_table_function(ref tableFunction);
        }
    }

    // Reads a call argument as T.
    private static T Argument<T>(IntPtr value)
    {
        // A nullable T such as int? is read and converted as its underlying type.
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        // bool and floating types use their own getters, any other primitive is read as int64 and
        // narrowed later, and everything else is read as text: T = int with SQL 7 gives 7L, then
        // ChangeType gives 7.
        object argument = type == typeof(bool) ? duckdb_get_bool(value)
            : type == typeof(float) || type == typeof(double) ? duckdb_get_double(value)
            : type.IsPrimitive ? duckdb_get_int64(value)
            : TakeText(duckdb_get_varchar(value));
        // TakeText has already freed the engine's string, so only managed values remain here.
        return (T)TypeExtensions.ChangeType(argument, type);
    }

    [UnmanagedCallersOnly]
    private static void Bind(IntPtr info)
    {
        // The parameter values are fetched before the try so that the finally can destroy each
        // one.
        var arguments = Enumerable.Range(0, (int)duckdb_bind_get_parameter_count(info)).Select(index => duckdb_bind_get_parameter(info, (ulong)index)).ToArray();
        try
        {
            var function = Handles.Get<TableFunction>(duckdb_bind_get_extra_info(info));
            // The user's data delegate is called here, at bind time; an exception it throws
            // becomes the bind error.
            var rows = function.Rows(arguments);
            foreach (var column in function.Columns)
            {
                using var logicalType = TypeExtensions.GetLogicalType(column.Type);
                // Result columns are declared in Columns order, which is the index order that Init
                // later receives.
                duckdb_bind_add_result_column(info, column.Name, logicalType);
            }

            // The rows object becomes bind data, which Init reads back.
            duckdb_bind_set_bind_data(info, Handles.Of(rows), &Handles.Free);
        }
        catch (Exception exception)
        {
            // Exceptions may not leave an UnmanagedCallersOnly method, so each is reported to the
            // engine with its message.
            duckdb_bind_set_error(info, exception.Message);
        }
        finally
        {
            // Every parameter value is destroyed whether bind succeeded or failed.
            for (var index = 0; index < arguments.Length; index++)
            {
                duckdb_destroy_value(ref arguments[index]);
            }
        }
    }

    [UnmanagedCallersOnly]
    private static void Init(IntPtr info)
    {
        try
        {
            // Bind stored a Rows<TData>; it is read back as IRows because this callback is not
            // generic.
            var rows = Handles.Get<IRows>(duckdb_init_get_bind_data(info));
            // Lists the selected columns by their index in new { ... }: with columns Id and Upper,
            // SELECT Upper gives [1].
            var projected = Enumerable.Range(0, (int)duckdb_init_get_column_count(info)).Select(index => (int)duckdb_init_get_column_index(info, (ulong)index)).ToArray();
            // Each init builds a new scan, so the read position lives in init data and not in the
            // shared bind data.
            duckdb_init_set_init_data(info, Handles.Of(rows.Scan(projected)), &Handles.Free);
        }
        catch (Exception exception)
        {
            duckdb_init_set_error(info, exception.Message);
        }
    }

    [UnmanagedCallersOnly]
    private static void Execute(IntPtr info, IntPtr output)
    {
        try
        {
            var scan = Handles.Get<TableFunctionScan>(duckdb_function_get_init_data(info));
            // One writer per output vector; the output holds the projected columns in the same
            // order as the projected array.
            var writers = Enumerable.Range(0, (int)duckdb_data_chunk_get_column_count(output))
                .Select(column => new VectorDataWriterBase(duckdb_data_chunk_get_vector(output, (ulong)column))).ToArray();
            // Fill writes at most one vector's worth of rows and returns how many; a chunk of size
            // 0 tells the engine the scan is finished.
            duckdb_data_chunk_set_size(output, scan.Fill(writers, duckdb_vector_size()));
        }
        catch (Exception exception)
        {
            duckdb_function_set_error(info, exception.Message);
        }
    }

    private sealed record TableFunction(ProjectedColumn[] Columns, Func<IntPtr[], IRows> Rows);

    private interface IRows
    {
        TableFunctionScan Scan(int[] projected);
    }

    // The rows of one call; writers[i] receives projected column projected[i] of each row.
    private sealed class Rows<TData>(IEnumerable<TData> rows, Func<TData, object?[]> values) : IRows
    {
        /// <summary>
        /// Every member of the projection is computed for each row, but only the selected ones are
        /// written: with projected [1], member 1 goes to writer 0 at row position index.
        /// </summary>
        public TableFunctionScan Scan(int[] projected) => TableFunctionScan.Create(rows, (row, writers, index) =>
        {
            var projection = values(row);
            for (var column = 0; column < projected.Length; column++)
            {
                writers[column].WriteValue(projection[projected[column]], index);
            }
        });
    }
}
