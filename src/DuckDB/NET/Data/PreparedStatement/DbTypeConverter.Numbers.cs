using System.Numerics;

namespace DuckDB.NET.Data.PreparedStatement;

internal static partial class DbTypeConverter
{
    // Converts a number to T: refused when an integer T is asked for and the number has a
    // fractional part, or when it does not fit in T.
    private static object Convert<TFrom, T>(TFrom number, object value, Target target)
        where TFrom : INumberBase<TFrom>
        where T : struct, INumberBase<T>
    {
        if (IsInteger<T>() && TFrom.IsFinite(number) && !TFrom.IsInteger(number))
        {
            throw Refuse(value, target, typeof(T), Reason.Fraction);
        }

        try
        {
            var result = T.CreateChecked(number);
            if (T.IsInfinity(result) && TFrom.IsFinite(number))
            {
                throw Refuse(value, target, typeof(T), Reason.OutOfRange);
            }

            return result;
        }
        catch (System.OverflowException)
        {
            throw Refuse(value, target, typeof(T), Reason.OutOfRange);
        }
    }
}
