/*
 * Extension methods on DuckDBConnection register a named table function. It is built from a
 * delegate that yields rows of TData and an expression that maps each row to a TProjection.
 * Overloads accept a data delegate taking zero to four typed parameters. Each one forwards the
 * connection's NativeConnection, the name, the delegate and the projection unchanged to
 * TypedTableFunctions.Register.
 */
using System;
using System.Collections.Generic;
using DuckDB.NET.Data.Functions;
using System.Linq.Expressions;

namespace DuckDB.NET.Data;

public static class DuckDBConnectionTableFunctionExtensions
{
    /// <summary>
    /// The projection is an Expression tree rather than a compiled Func, so the callee can inspect
    /// its structure as well as run it.
    /// </summary>
    public static void RegisterTableFunction<TData, TProjection>(
        this DuckDBConnection connection,
        string name,
        Func<IEnumerable<TData>> dataFunc,
        Expression<Func<TData, TProjection>> projection)
    {
        TypedTableFunctions.Register(connection.NativeConnection, name, dataFunc, projection);
    }

    public static void RegisterTableFunction<T1, TData, TProjection>(
        this DuckDBConnection connection,
        string name,
        Func<T1, IEnumerable<TData>> dataFunc,
        Expression<Func<TData, TProjection>> projection)
    {
        TypedTableFunctions.Register(connection.NativeConnection, name, dataFunc, projection);
    }

    public static void RegisterTableFunction<T1, T2, TData, TProjection>(
        this DuckDBConnection connection,
        string name,
        Func<T1, T2, IEnumerable<TData>> dataFunc,
        Expression<Func<TData, TProjection>> projection)
    {
        TypedTableFunctions.Register(connection.NativeConnection, name, dataFunc, projection);
    }

    public static void RegisterTableFunction<T1, T2, T3, TData, TProjection>(
        this DuckDBConnection connection,
        string name,
        Func<T1, T2, T3, IEnumerable<TData>> dataFunc,
        Expression<Func<TData, TProjection>> projection)
    {
        TypedTableFunctions.Register(connection.NativeConnection, name, dataFunc, projection);
    }

    /// <summary>
    /// Four parameters is the highest arity offered; a data delegate needing more has no overload
    /// to bind to.
    /// </summary>
    public static void RegisterTableFunction<T1, T2, T3, T4, TData, TProjection>(
        this DuckDBConnection connection,
        string name,
        Func<T1, T2, T3, T4, IEnumerable<TData>> dataFunc,
        Expression<Func<TData, TProjection>> projection)
    {
        TypedTableFunctions.Register(connection.NativeConnection, name, dataFunc, projection);
    }
}
