namespace DuckDB.NET.Data;

/// <summary>
/// Describes an optional cardinality hint used for query optimization.
/// </summary>
/// <param name="Value">Cardinality value (exact or estimated).</param>
/// <param name="IsExact">True if the value represents an exact cardinality.</param>
public record CardinalityHint(ulong Value, bool IsExact = false);
