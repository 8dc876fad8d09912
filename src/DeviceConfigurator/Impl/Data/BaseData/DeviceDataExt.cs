/*
 * Extension helpers on DeviceData. IsNumber reports whether a boxed value is one of the built-in
 * numeric types. IsMaxNumber compares a numeric Value against a fixed threshold chosen by the
 * item's bit width and answers false for non-numeric values and for the narrow widths.
 */
namespace DeviceConfigurator.Impl.Data.BaseData
{
    using System;
    public static class DeviceDataExt
    {
        public static bool IsNumber(this DeviceData data, object value)
        {
            // Matches only the exact boxed types listed; a numeric string or an enum value is not
            // counted as a number.
            return value is sbyte
                   || value is byte
                   || value is short
                   || value is ushort
                   || value is int
                   || value is uint
                   || value is long
                   || value is ulong
                   || value is float
                   || value is double
                   || value is decimal;
        }

        public static bool IsMaxNumber(this DeviceData data)
        {
            var val = data.Value;
            if (data.IsNumber(val))
            {
                switch (data.DataEndIndex)
                {
                    case Enums.EndIndex.Single:
                       return false;
                    case Enums.EndIndex.Double:
                        return false;
                    case Enums.EndIndex.Triple:
                    case Enums.EndIndex.Quatro:
                        return false;
                    case Enums.EndIndex.Octa:
                        return false;
                    case Enums.EndIndex.Dec:
                        // Convert.ToUInt16 throws OverflowException for values outside 0..65535 or
                        // negative ones, so such a value throws here instead of returning false.
                        return Convert.ToUInt16(val) == 1023;
                    case Enums.EndIndex.Hexa:
                        // Hexa is the only width tested with >= and via double, so any value from
                        // 32767 upward counts as the maximum.
                        return Convert.ToDouble(val) >= (32767);
                    case Enums.EndIndex.DblHexa:
                        return Convert.ToUInt16(val) == 65535;
                    default:
                        return false;
                }
            }
            return false;
        }
    }
}
