/*
 * Keeps DuckDBParameter objects in a list in insertion order. Order matters because the command
 * binds unnamed parameters by their position in this list. The object-typed members cast to
 * DuckDBParameter and throw InvalidCastException for anything else.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace DuckDB.NET.Data;

public sealed class DuckDBParameterCollection : DbParameterCollection
{
    private readonly List<DuckDBParameter> parameters = [];

    public new DuckDBParameter this[int index]
    {
        get => parameters[index];
        set => parameters[index] = value;
    }

    public override int Count => parameters.Count;

    public override object SyncRoot => parameters;

    /// <summary>
    /// Returns its argument, so the parameter can be configured further in the same expression.
    /// </summary>
    public DuckDBParameter Add(DuckDBParameter parameter)
    {
        parameters.Add(parameter);
        return parameter;
    }

    /// <summary>
    /// Returns the index the parameter was added at.
    /// </summary>
    public override int Add(object value)
    {
        Add((DuckDBParameter)value);
        return parameters.Count - 1;
    }

    public override void AddRange(Array values)
    {
        foreach (var value in values)
        {
            Add(value);
        }
    }

    public override void Clear() => parameters.Clear();
    public override bool Contains(object value) => IndexOf(value) >= 0;
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((ICollection)parameters).CopyTo(array, index);
    public override IEnumerator GetEnumerator() => parameters.GetEnumerator();
    public override int IndexOf(object value) => parameters.IndexOf((DuckDBParameter)value);
    public override int IndexOf(string parameterName) => parameters.FindIndex(parameter => parameter.ParameterName == parameterName);
    public override void Insert(int index, object value) => parameters.Insert(index, (DuckDBParameter)value);
    public override void Remove(object value) => parameters.Remove((DuckDBParameter)value);
    public override void RemoveAt(int index) => parameters.RemoveAt(index);
    /// <summary>
    /// A missing name gives -1, which the list rejects with ArgumentOutOfRangeException. The same
    /// holds for the name-based GetParameter and SetParameter.
    /// </summary>
    public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => parameters[index];
    protected override DbParameter GetParameter(string parameterName) => parameters[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => parameters[index] = (DuckDBParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => SetParameter(IndexOf(parameterName), value);
}
