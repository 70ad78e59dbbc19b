/*
 * Mirrors the C API's duckdb_type ids so native calls can take and return them directly; each
 * number must stay equal to the header's value.
 */
namespace DuckDB.NET.Native;

/// <summary>
/// The engine's type ids, with the values of the C API's duckdb_type.
/// </summary>
public enum DuckDBType
{
    /// <summary>
    /// Because Invalid is 0, a default DuckDBType reads as Invalid.
    /// </summary>
    Invalid = 0,
    Boolean = 1,
    TinyInt = 2,
    SmallInt = 3,
    Integer = 4,
    BigInt = 5,
    UnsignedTinyInt = 6,
    UnsignedSmallInt = 7,
    UnsignedInteger = 8,
    UnsignedBigInt = 9,
    Float = 10,
    Double = 11,
    Timestamp = 12,
    Date = 13,
    Time = 14,
    Interval = 15,
    HugeInt = 16,
    Varchar = 17,
    Blob = 18,
    Decimal = 19,
    TimestampS = 20,
    TimestampMs = 21,
    TimestampNs = 22,
    Enum = 23,
    List = 24,
    Struct = 25,
    Map = 26,
    Uuid = 27,
    Union = 28,
    Bit = 29,
    TimeTz = 30,
    TimestampTz = 31,
    UnsignedHugeInt = 32,
    Array = 33,
    Any = 34,
    BigNum = 35,
    SqlNull = 36
}
