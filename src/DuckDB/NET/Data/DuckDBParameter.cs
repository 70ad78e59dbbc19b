/*
 * A command parameter: unnamed ones bind by position ($1, $2, ...), named ones by name ($name).
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using DuckDB.NET.Data.PreparedStatement;

namespace DuckDB.NET.Data;

public sealed class DuckDBParameter : DbParameter
{
    private DbType? dbType;

    public DuckDBParameter() { }

    public DuckDBParameter(object? value) => Value = value;

    public DuckDBParameter(string name, object? value) => (ParameterName, Value) = (name, value);

    // A DbType that was never set is the one the value's type maps to.
    public override DbType DbType
    {
        get => dbType ?? DuckDBTypeMap.GetDbTypeForValue(Value);
        set => dbType = value;
    }

    internal bool HasDbType => dbType.HasValue;

    public override void ResetDbType() => dbType = null;

    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    public override bool IsNullable { get; set; }

    [AllowNull]
    public override string ParameterName { get; set; } = "";

    public override int Size { get; set; }

    [AllowNull]
    public override string SourceColumn { get; set; } = "";

    public override bool SourceColumnNullMapping { get; set; }

    public override object? Value { get; set; }
}
