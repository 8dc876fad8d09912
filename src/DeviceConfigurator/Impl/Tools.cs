/*
 * Static helpers used across the configurator. One finds an enum type by name among loaded
 * assemblies. Two read and write an unsigned integer in a window of a `BitArray`, with the least
 * significant bit at the lowest index, so a write followed by a read returns the same number. Two
 * concatenate `BitArray`s into new arrays, and one turns a seconds count into a `DateTime` counted
 * from one of two base dates.
 */
using System;
using System.Collections;
using DeviceConfigurator.Enums;
using System.Linq;

namespace DeviceConfigurator.Impl
{
    internal static class Tools
    {
        /// <summary>
        /// Every loaded assembly is searched for `DeviceConfigurator.Enums` plus the given name. A
        /// match that is not an enum is skipped and the search goes on. The result is null when
        /// nothing qualifies.
        /// </summary>
        public static Type GetEnumType(string enumName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(string.Format("DeviceConfigurator.Enums.{0}", enumName));
                if (type == null) continue;
                if (type.IsEnum)
                    return type;
            }
            return null;
        }

        /// <summary>
        /// The numeric value of `endIndex` is the bit width. Bit `startIndex + j` adds 2^j, so bits
        /// 1,0,1,1 give 1+4+8 = 13. The return value is the index after the window, so calls can be
        /// chained along one array.
        /// </summary>
        public static int GetIntFromBitArray(ref double readValue, BitArray bitArray, EndIndex endIndex = EndIndex.Quatro, int startIndex = 0)
        {
            readValue = 0;
            // A window that runs past the end of the array throws before `readValue` is changed
            // any further than reset to 0.
            if (bitArray.Count < startIndex + (int) endIndex)
            {
                throw new ArgumentOutOfRangeException("bitArray [" + bitArray.Count + "]  is too small for " + endIndex);
            }

            int i;
            int j = 0;
            for (i = startIndex; i < startIndex + (int)endIndex; i++)
            {
                if (bitArray[i])
                    readValue += Convert.ToInt64(Math.Pow(2, j));

                ++j;
            }
            return i;
        }

        /// <summary>
        /// This is the inverse of `GetIntFromBitArray`: it writes the same window layout and
        /// returns the next free index.
        /// </summary>
        public static int SetIntToBitArray(double readValue, BitArray bitArray, EndIndex endIndex = EndIndex.Quatro, int startIndex = 0)
        {
            if (bitArray.Count < startIndex + (int)endIndex)
            {
                throw new ArgumentOutOfRangeException("bitArray [" + bitArray.Count + "]  is too small for " + endIndex);
            }
            // The binary string runs from most to least significant digit, so its last digit
            // goes to startIndex, as GetIntFromBitArray reads it. For example, 13 with four bits
            // gives 1,0,1,1.
            var bitString = Convert.ToString((long)readValue, 2).PadLeft((int)endIndex, '0');
            // The cast to long drops any fraction. A negative value becomes 64 two's-complement
            // digits, so it fails the size check below for any narrower width.
            var bitInts = bitString.Select(c => int.Parse(c.ToString())).ToArray();


            // The value must fit in endIndex bits.
            if (bitInts.Count() > (int)endIndex)
            {
                throw new ArgumentOutOfRangeException(string.Format("SetIntToBitArray Converted value {0} is too big for buffer {1}", readValue, bitArray.Count));
            }

            for (int i = 0; i < (int)endIndex; ++i)
            {
                // Counting from the end of the digit array puts the least significant digit at
                // `startIndex`.
                bitArray[startIndex + i] = bitInts[bitInts.Length - 1 - i] == 1 ? true : false;
            }

            return startIndex + (int)endIndex;
        }

        /// <summary>
        /// The result holds `before`'s bits at the low indices, followed by `current`'s bits. Both
        /// inputs are left unchanged.
        /// </summary>
        public static BitArray Prepend(this BitArray current, BitArray before)
        {
            var bools = new bool[current.Count + before.Count];
            before.CopyTo(bools, 0);
            current.CopyTo(bools, before.Count);

            return new BitArray(bools);
        }

        /// <summary>
        /// The result holds `current`'s bits followed by `after`'s bits, in a new array.
        /// </summary>
        public static BitArray Append(this BitArray current, BitArray after)
        {
            var bools = new bool[current.Count + after.Count];
            current.CopyTo(bools, 0);
            after.CopyTo(bools, current.Count);

            return new BitArray(bools);
        }

        /// <summary>
        /// Old-style values add this shift and `hourPlus` seconds before being counted from the
        /// Unix epoch.
        /// </summary>
        private static long YEAR_2000_SHIFT = 946594800;
        private static int hourPlus = 3600;

        /// <summary>
        /// In old style, value + shift + 3600 + `valueCorrection` seconds are added to the Unix
        /// epoch, so 0 with no correction yields the epoch plus shift plus one hour. In new style,
        /// `valueCorrection` is ignored: 60 yields one minute after the later base date. Both
        /// results have an unspecified `DateTimeKind`.
        /// </summary>
        public static DateTime GetDateTimeValue(double value, long valueCorrection = 0, bool oldStyle = true)
        {
            TimeSpan ts;
            if (oldStyle == true)
            {
                ts = TimeSpan.FromSeconds(Convert.ToDouble(value) + YEAR_2000_SHIFT + hourPlus + valueCorrection );
                return new DateTime(1970, 1, 1) + ts;
            }

            ts = TimeSpan.FromSeconds(Convert.ToDouble(value));

            return new DateTime(2000, 1, 1) + ts;

        }
    }
}
