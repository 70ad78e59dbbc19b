// Registers a scalar and a table function on an in-memory database, queries both, and runs one
// command with a bound parameter.
using System;
using DuckDB.NET.Data;

using var connection = new DuckDBConnection("Data Source=:memory:");
connection.Open();

connection.RegisterScalarFunction<string, string>("shout", text => text.ToUpperInvariant() + "!");
var cities = new[] { ("Lisbon", 545_000), ("Oslo", 709_000), ("Turku", 201_000) };
connection.RegisterTableFunction("cities", () => cities, city => new { Name = city.Item1, Population = city.Item2 });

using var command = connection.CreateCommand();
command.CommandText = "SELECT shout(Name), Population FROM cities() WHERE Population > $1 ORDER BY Population DESC";
command.Parameters.Add(new DuckDBParameter(300_000));

using var reader = command.ExecuteReader();
while (reader.Read())
{
    Console.WriteLine($"{reader.GetString(0)} {reader.GetInt32(1)}");
}
