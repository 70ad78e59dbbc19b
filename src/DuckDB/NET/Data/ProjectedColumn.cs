using System;

namespace DuckDB.NET.Data;

/// <summary>
/// Describes a column in the table function output.
/// </summary>
/// <param name="Index">Zero-based index of the column.</param>
/// <param name="Name">Name of the column.</param>
/// <param name="Type">CLR type of the column.</param>
public record ProjectedColumn(int Index, string Name, Type Type);
