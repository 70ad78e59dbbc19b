/*
 * Registers typed .NET delegates as scalar functions on a native connection. Each delegate is
 * wrapped in a callback that loops over a chunk's rows, reads every argument from its vector
 * reader, calls the delegate and writes the result at the same row index. Parameter nullability is
 * inferred once at registration from Nullable<T> types and nullable reference annotations. When no
 * parameter accepts null, a row with any NULL argument yields NULL without calling the delegate;
 * otherwise each argument is checked as it is read. Nullable<T> results go through WriteResult so
 * that null becomes a NULL cell, and all other results go straight to WriteValue.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using DuckDB.NET.Data.DataChunk.Reader;
using DuckDB.NET.Data.DataChunk.Writer;
using DuckDB.NET.Data.Extensions;
using DuckDB.NET.Native;

namespace DuckDB.NET.Data.Functions;

internal static class TypedScalarFunctions
{
    /// <summary>
    /// With no parameters there are no readers to consult. The delegate is called once per row, and
    /// no options and an empty parameter type list are passed.
    /// </summary>
    public static void Register<TResult>(DuckDBNativeConnection connection, string name, Func<TResult> func)
    {
        ScalarFunctionRegistration.Register(
            connection,
            name,
            (_, writer, rowCount) =>
            {
                for (ulong index = 0; index < rowCount; index++)
                {
                    var result = func();
                    // Both checks depend only on TResult, so a registration takes the same branch
                    // for every row.
                    if (typeof(TResult).IsValueType && Nullable.GetUnderlyingType(typeof(TResult)) != null)
                    {
                        WriteResult(writer, result, index);
                    }
                    else
                    {
                        writer.WriteValue(result, index);
                    }
                }
            },
            LogicalType<TResult>(),
            false,
            null,
            Array.Empty<DuckDBLogicalType>());
    }

    /// <summary>
    /// Example: for Func&lt;int?, int&gt; the parameter is nullable, so HandlesNulls is set and a
    /// NULL input reaches the delegate as null. For Func&lt;int, int&gt; a NULL input is answered
    /// with NULL and the delegate is skipped for that row.
    /// </summary>
    public static void Register<T, TResult>(DuckDBNativeConnection connection, string name, Func<T, TResult> func)
    {
        // Nullability is worked out once here, and the resulting flags are captured by the
        // callback for every chunk.
        var (nullability, anyNullable) = InferParameterNullability(func);

        ScalarFunctionRegistration.Register(
            connection,
            name,
            (readers, writer, rowCount) =>
            {
                var reader0 = readers[0];
                var isNullable0 = nullability[0];

                for (ulong index = 0; index < rowCount; index++)
                {
                    // This pre-check runs only when no parameter accepts null. In that case
                    // ReadValue is told not to test validity again and reads the value directly.
                    if (!anyNullable && !reader0.IsValid(index))
                    {
                        writer.WriteNull(index);
                        continue;
                    }

                    // When anyNullable is true, ReadValue checks each argument itself. A nullable
                    // parameter receives null, and a non-nullable one throws.
                    var result = func(ReadValue<T>(reader0, index, isNullable0, anyNullable));
                    if (typeof(TResult).IsValueType && Nullable.GetUnderlyingType(typeof(TResult)) != null)
                    {
                        WriteResult(writer, result, index);
                    }
                    else
                    {
                        writer.WriteValue(result, index);
                    }
                }
            },
            LogicalType<TResult>(),
            false,
            new ScalarFunctionOptions { HandlesNulls = anyNullable },
            new[] { LogicalType<T>() });
    }

    /// <summary>
    /// Every argument is read as T into one array per call, and a single element-nullability flag
    /// covers all positions. This registration passes true where the fixed-arity forms pass false,
    /// along with one parameter type.
    /// </summary>
    public static void RegisterVarargs<T, TResult>(DuckDBNativeConnection connection, string name, Func<T[], TResult> func)
    {
        // Example: Func<int?[], int> and Func<string?[], int> give true, while Func<int[], int>
        // gives false.
        var elementNullable = InferArrayElementNullability(func);

        ScalarFunctionRegistration.Register(
            connection,
            name,
            WrapVarargsScalarFunction(func, elementNullable),
            LogicalType<TResult>(),
            true,
            new ScalarFunctionOptions { HandlesNulls = elementNullable },
            new[] { LogicalType<T>() });
    }

    /// <summary>
    /// Example: Func&lt;string?, int, int&gt; gives nullability [true, false] and anyNullable true.
    /// A NULL in the first column reaches the delegate as null, but a NULL in the second column
    /// throws from ReadValue instead of producing NULL.
    /// </summary>
    public static void Register<T1, T2, TResult>(DuckDBNativeConnection connection, string name, Func<T1, T2, TResult> func)
    {
        var (nullability, anyNullable) = InferParameterNullability(func);

        ScalarFunctionRegistration.Register(
            connection,
            name,
            (readers, writer, rowCount) =>
            {
                var reader0 = readers[0];
                var reader1 = readers[1];
                var isNullable0 = nullability[0];
                var isNullable1 = nullability[1];

                for (ulong index = 0; index < rowCount; index++)
                {
                    if (!anyNullable && (!reader0.IsValid(index) || !reader1.IsValid(index)))
                    {
                        writer.WriteNull(index);
                        continue;
                    }

                    var result = func(ReadValue<T1>(reader0, index, isNullable0, anyNullable), ReadValue<T2>(reader1, index, isNullable1, anyNullable));
                    if (typeof(TResult).IsValueType && Nullable.GetUnderlyingType(typeof(TResult)) != null)
                    {
                        WriteResult(writer, result, index);
                    }
                    else
                    {
                        writer.WriteValue(result, index);
                    }
                }
            },
            LogicalType<TResult>(),
            false,
            new ScalarFunctionOptions { HandlesNulls = anyNullable },
            new[] { LogicalType<T1>(), LogicalType<T2>() });
    }

    /// <summary>
    /// Same scheme with three readers. The single anyNullable flag decides for all three whether
    /// NULL rows are skipped or checked per argument.
    /// </summary>
    public static void Register<T1, T2, T3, TResult>(DuckDBNativeConnection connection, string name, Func<T1, T2, T3, TResult> func)
    {
        var (nullability, anyNullable) = InferParameterNullability(func);

        ScalarFunctionRegistration.Register(
            connection,
            name,
            (readers, writer, rowCount) =>
            {
                var reader0 = readers[0];
                var reader1 = readers[1];
                var reader2 = readers[2];
                var isNullable0 = nullability[0];
                var isNullable1 = nullability[1];
                var isNullable2 = nullability[2];

                for (ulong index = 0; index < rowCount; index++)
                {
                    if (!anyNullable && (!reader0.IsValid(index) || !reader1.IsValid(index) || !reader2.IsValid(index)))
                    {
                        writer.WriteNull(index);
                        continue;
                    }

                    var result = func(
                        ReadValue<T1>(reader0, index, isNullable0, anyNullable),
                        ReadValue<T2>(reader1, index, isNullable1, anyNullable),
                        ReadValue<T3>(reader2, index, isNullable2, anyNullable));
                    if (typeof(TResult).IsValueType && Nullable.GetUnderlyingType(typeof(TResult)) != null)
                    {
                        WriteResult(writer, result, index);
                    }
                    else
                    {
                        writer.WriteValue(result, index);
                    }
                }
            },
            LogicalType<TResult>(),
            false,
            new ScalarFunctionOptions { HandlesNulls = anyNullable },
            new[] { LogicalType<T1>(), LogicalType<T2>(), LogicalType<T3>() });
    }

    /// <summary>
    /// Readers and flags are pulled into locals once per chunk rather than indexed inside the row
    /// loop.
    /// </summary>
    public static void Register<T1, T2, T3, T4, TResult>(DuckDBNativeConnection connection, string name, Func<T1, T2, T3, T4, TResult> func)
    {
        var (nullability, anyNullable) = InferParameterNullability(func);

        ScalarFunctionRegistration.Register(
            connection,
            name,
            (readers, writer, rowCount) =>
            {
                var reader0 = readers[0];
                var reader1 = readers[1];
                var reader2 = readers[2];
                var reader3 = readers[3];
                var isNullable0 = nullability[0];
                var isNullable1 = nullability[1];
                var isNullable2 = nullability[2];
                var isNullable3 = nullability[3];

                for (ulong index = 0; index < rowCount; index++)
                {
                    if (!anyNullable && (!reader0.IsValid(index) || !reader1.IsValid(index) || !reader2.IsValid(index) || !reader3.IsValid(index)))
                    {
                        writer.WriteNull(index);
                        continue;
                    }

                    var result = func(
                        ReadValue<T1>(reader0, index, isNullable0, anyNullable),
                        ReadValue<T2>(reader1, index, isNullable1, anyNullable),
                        ReadValue<T3>(reader2, index, isNullable2, anyNullable),
                        ReadValue<T4>(reader3, index, isNullable3, anyNullable));
                    if (typeof(TResult).IsValueType && Nullable.GetUnderlyingType(typeof(TResult)) != null)
                    {
                        WriteResult(writer, result, index);
                    }
                    else
                    {
                        writer.WriteValue(result, index);
                    }
                }
            },
            LogicalType<TResult>(),
            false,
            new ScalarFunctionOptions { HandlesNulls = anyNullable },
            new[] { LogicalType<T1>(), LogicalType<T2>(), LogicalType<T3>(), LogicalType<T4>() });
    }

    /// <summary>
    /// Maps the CLR type to the native logical type. It is used for the result type and for each
    /// parameter type.
    /// </summary>
    private static DuckDBLogicalType LogicalType<T>() => TypeExtensions.GetLogicalType<T>();

    /// <summary>
    /// Turns a Nullable&lt;T&gt; result into either a NULL cell or its underlying value. Each
    /// branch casts through object, which unboxes to the matching nullable type and keeps a null as
    /// null. A nullable type not listed here falls through to WriteValue unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void WriteResult<TResult>(VectorDataWriterBase writer, TResult result, ulong index)
    {
        if (!typeof(TResult).IsValueType)
        {
            writer.WriteValue(result, index);
            return;
        }

        if (typeof(TResult) == typeof(bool?))
        {
            WriteNullableResult<bool>(writer, (bool?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(sbyte?))
        {
            WriteNullableResult<sbyte>(writer, (sbyte?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(short?))
        {
            WriteNullableResult<short>(writer, (short?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(int?))
        {
            WriteNullableResult<int>(writer, (int?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(long?))
        {
            WriteNullableResult<long>(writer, (long?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(byte?))
        {
            WriteNullableResult<byte>(writer, (byte?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(ushort?))
        {
            WriteNullableResult<ushort>(writer, (ushort?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(uint?))
        {
            WriteNullableResult<uint>(writer, (uint?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(ulong?))
        {
            WriteNullableResult<ulong>(writer, (ulong?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(Int128?))
        {
            WriteNullableResult<Int128>(writer, (Int128?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(UInt128?))
        {
            WriteNullableResult<UInt128>(writer, (UInt128?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(float?))
        {
            WriteNullableResult<float>(writer, (float?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(double?))
        {
            WriteNullableResult<double>(writer, (double?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(decimal?))
        {
            WriteNullableResult<decimal>(writer, (decimal?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(BigInteger?))
        {
            WriteNullableResult<BigInteger>(writer, (BigInteger?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(Guid?))
        {
            WriteNullableResult<Guid>(writer, (Guid?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(DateTime?))
        {
            WriteNullableResult<DateTime>(writer, (DateTime?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(TimeSpan?))
        {
            WriteNullableResult<TimeSpan>(writer, (TimeSpan?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(DuckDBDateOnly?))
        {
            WriteNullableResult<DuckDBDateOnly>(writer, (DuckDBDateOnly?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(DuckDBTimeOnly?))
        {
            WriteNullableResult<DuckDBTimeOnly>(writer, (DuckDBTimeOnly?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(DateOnly?))
        {
            WriteNullableResult<DateOnly>(writer, (DateOnly?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(TimeOnly?))
        {
            WriteNullableResult<TimeOnly>(writer, (TimeOnly?)(object?)result, index);
        }
        else if (typeof(TResult) == typeof(DateTimeOffset?))
        {
            WriteNullableResult<DateTimeOffset>(writer, (DateTimeOffset?)(object?)result, index);
        }
        else
        {
            writer.WriteValue(result, index);
        }
    }

    /// <summary>
    /// The writer receives a plain TValue, not a TValue?.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void WriteNullableResult<TValue>(VectorDataWriterBase writer, TValue? value, ulong index)
        where TValue : struct
    {
        if (value is null)
        {
            writer.WriteNull(index);
        }
        else
        {
            writer.WriteValue(value.Value, index);
        }
    }

    /// <summary>
    /// checksNulls says whether validity must be tested here. When it is false, the caller has
    /// already excluded NULL rows, so the value is read with ReadValidValue. When it is true, an
    /// invalid row yields default for a nullable parameter (null for reference and
    /// Nullable&lt;T&gt; types) and throws for a non-nullable one.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static T ReadValue<T>(VectorDataReaderBase reader, ulong index, bool isNullable, bool checksNulls)
    {
        if (checksNulls)
        {
            if (!reader.IsValid(index))
            {
                if (isNullable)
                {
                    return default!;
                }

                throw NullReceivedByNonNullableParam<T>();
            }

            // A parameter declared as object is read through the untyped GetValue and cast, and
            // every other type uses the typed getter.
            return typeof(T) == typeof(object) ? (T)reader.GetValue(index) : reader.GetValue<T>(index);
        }

        return typeof(T) == typeof(object) ? (T)reader.GetValue(index, reader.ClrType) : reader.ReadValidValue<T>(index);
    }

    /// <summary>
    /// Returns true only if every reader holds a value at this row, and returns true for an empty
    /// reader array.
    /// </summary>
    private static bool AllValid(VectorDataReaderBase[] readers, ulong index)
    {
        foreach (var reader in readers)
        {
            if (!reader.IsValid(index))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the exception outside the inlined ReadValue. The message names the type and its
    /// nullable form, for example 'Int32' and 'Int32?'.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static InvalidOperationException NullReceivedByNonNullableParam<T>()
        => new($"Scalar function parameter of type '{typeof(T).Name}' received NULL. Use '{typeof(T).Name}?' to handle NULL values.");

    private static Action<VectorDataReaderBase[], VectorDataWriterBase, ulong> WrapVarargsScalarFunction<T, TResult>(Func<T[], TResult> func, bool elementNullable)
    {
        return (readers, writer, rowCount) =>
        {
            // One array is allocated per chunk and refilled for each row. The delegate therefore
            // receives the same array instance on every call, and the next row overwrites its
            // contents.
            var parameters = new T[readers.Length];
            for (ulong index = 0; index < rowCount; index++)
            {
                // When elements are not nullable, a NULL in any column makes the row NULL without
                // calling the delegate.
                if (!elementNullable && !AllValid(readers, index))
                {
                    writer.WriteNull(index);
                    continue;
                }

                for (var i = 0; i < readers.Length; i++)
                {
                    // elementNullable is passed as both flags. If it is true, a NULL element
                    // becomes default(T). If it is false, the check above has already skipped NULL
                    // rows, so the value is read directly and the throw in ReadValue is not
                    // reached.
                    parameters[i] = ReadValue<T>(readers[i], index, elementNullable, elementNullable);
                }

                var result = func(parameters);
                if (typeof(TResult).IsValueType && Nullable.GetUnderlyingType(typeof(TResult)) != null)
                {
                    WriteResult(writer, result, index);
                }
                else
                {
                    writer.WriteValue(result, index);
                }
            }
        };
    }

    /// <summary>
    /// Uses the parameters of the delegate's Method and one shared NullabilityInfoContext. Example:
    /// (int?, string?, long) gives [true, true, false] and AnyNullable true.
    /// </summary>
    private static (bool[] Nullability, bool AnyNullable) InferParameterNullability(Delegate func)
    {
        var context = new NullabilityInfoContext();
        var parameters = func.Method.GetParameters();
        var nullability = parameters.Select(info => IsNullableParameter(context, info)).ToArray();
        return (nullability, nullability.Any(x => x));
    }

    /// <summary>
    /// Looks only at the first parameter, the array. A Nullable&lt;T&gt; element type is decided
    /// from the type alone; otherwise the element's nullable reference annotation decides.
    /// </summary>
    private static bool InferArrayElementNullability(Delegate func)
    {
        var parameter = func.Method.GetParameters()[0];

        if (parameter.ParameterType.GetElementType() is { } elementType && Nullable.GetUnderlyingType(elementType) is not null)
        {
            return true;
        }

        // When ElementType is null, the comparison is false, so the element counts as
        // non-nullable.
        return new NullabilityInfoContext().Create(parameter).ElementType?.ReadState == NullabilityState.Nullable;
    }

    /// <summary>
    /// A parameter counts as nullable if its type is Nullable&lt;T&gt; or if its annotation marks
    /// either its write state or its read state as nullable.
    /// </summary>
    private static bool IsNullableParameter(NullabilityInfoContext context, ParameterInfo parameter)
    {
        if (Nullable.GetUnderlyingType(parameter.ParameterType) is not null)
        {
            return true;
        }

        var info = context.Create(parameter);
        return info.WriteState == NullabilityState.Nullable || info.ReadState == NullabilityState.Nullable;
    }
}
