/*
 * Extension methods on DuckDBConnection register a .NET delegate as a named scalar function on the
 * connection's NativeConnection handle. The overloads differ only in the delegate's shape, taking
 * from zero to four typed arguments. Each one forwards the handle, the name and the delegate
 * unchanged to TypedScalarFunctions, which does the work.
 */
using System;
using DuckDB.NET.Data.Functions;

namespace DuckDB.NET.Data;

public static class DuckDBConnectionScalarFunctionExtensions
{
    public static void RegisterScalarFunction<TResult>(this DuckDBConnection connection, string name, Func<TResult> func)
    {
        TypedScalarFunctions.Register(connection.NativeConnection, name, func);
    }

    public static void RegisterScalarFunction<T, TResult>(this DuckDBConnection connection, string name, Func<T, TResult> func)
    {
        TypedScalarFunctions.Register(connection.NativeConnection, name, func);
    }

    /// <summary>
    /// Unlike the other overloads, this one calls RegisterVarargs rather than Register. The
    /// delegate gets all of its arguments as a single T[], so every argument shares the one type T.
    /// </summary>
    public static void RegisterScalarFunction<T, TResult>(this DuckDBConnection connection, string name, Func<T[], TResult> func)
    {
        TypedScalarFunctions.RegisterVarargs(connection.NativeConnection, name, func);
    }

    public static void RegisterScalarFunction<T1, T2, TResult>(this DuckDBConnection connection, string name, Func<T1, T2, TResult> func)
    {
        TypedScalarFunctions.Register(connection.NativeConnection, name, func);
    }

    public static void RegisterScalarFunction<T1, T2, T3, TResult>(this DuckDBConnection connection, string name, Func<T1, T2, T3, TResult> func)
    {
        TypedScalarFunctions.Register(connection.NativeConnection, name, func);
    }

    public static void RegisterScalarFunction<T1, T2, T3, T4, TResult>(this DuckDBConnection connection, string name, Func<T1, T2, T3, T4, TResult> func)
    {
        TypedScalarFunctions.Register(connection.NativeConnection, name, func);
    }
}
