/*
 * Positional record pairing a table function name with its arguments.
 */
using System.Collections.Generic;

namespace DuckDB.NET.Data;

/// <summary>
/// Equality compares Parameters by list reference, not element by element.
/// </summary>
public record TableFunctionCall(
    string FunctionName,
    IReadOnlyList<object> Parameters
);
