// Stand-in for the power supply: its register maps and record stores, read from the data file
// (device.txt), and the encoders that turn one record into the registers the device serves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DeviceSimulator
{
    /// <summary>
    /// Register maps and record stores of one device. Data file, one item per line, '#' starts a comment:
    /// <code>
    /// input &lt;reg&gt; &lt;value&gt;       input register of the new device (EN54C); the map is 0..highest listed
    /// holding &lt;reg&gt; &lt;value&gt;     holding register (both modes); the map is 0..highest listed
    /// oldinput &lt;reg&gt; &lt;value&gt;    input register of the old device (EN54)
    /// high &lt;reg&gt;               first "high" input register of the new map (low-registers-only mode)
    /// event &lt;NewSec&gt; &lt;Type&gt; &lt;InOut&gt;
    /// chart &lt;NewSec&gt; &lt;Aux1&gt; &lt;Aux1Min&gt; &lt;Aux1Max&gt; &lt;Aux2&gt; &lt;Aux2Min&gt; &lt;Aux2Max&gt;
    ///       &lt;UBat&gt; &lt;UBatMin&gt; &lt;UBatMax&gt; &lt;Ibat&gt; &lt;IbatMin&gt; &lt;IbatMax&gt; &lt;Tbat&gt; &lt;TbatMin&gt; &lt;TbatMax&gt;
    /// battery &lt;NewSec&gt; &lt;Tbat&gt; &lt;TbatMin&gt; &lt;TbatMax&gt;
    /// oldevent &lt;Sec&gt; &lt;Type&gt; &lt;InOut&gt; &lt;ErrorAlarm&gt; &lt;up to 21 bytes uacSr .. Crc&gt;
    /// oldchart (same fields as oldevent)
    /// short &lt;ShortSec&gt; &lt;Type&gt; &lt;ShortPowerInterrupt&gt;
    /// </code>
    /// Records are listed oldest first (record 1). Numbers are decimal or 0x hex; negative values
    /// are stored in two's complement of the field width (Tbat -5 gives 251).
    /// </summary>
    public class DeviceData
    {
        /// <summary>Every record area spans this many input registers from its base.</summary>
        public const int AreaSize = 0x1000;

        public ushort[] Input = new ushort[0];
        public ushort[] OldInput = new ushort[0];
        public ushort[] Holding = new ushort[0];
        public int HighFrom = int.MaxValue;

        /// <summary>Record stores by area base: registers per record and the encoded records.</summary>
        public readonly Dictionary<int, RecordArea> Areas = new Dictionary<int, RecordArea>
        {
            { 0x1000, new RecordArea("event", 4) },
            { 0x2000, new RecordArea("chart", 16) },
            { 0x3000, new RecordArea("battery", 4) },
            { 0x4000, new RecordArea("oldevent", 16) },
            { 0x5000, new RecordArea("oldchart", 16) },
            { 0x6000, new RecordArea("short", 2) },
            { 0x7000, new RecordArea("screen", 32) },
        };

        public static DeviceData Load(string path)
        {
            var data = new DeviceData();
            var input = new SortedDictionary<int, ushort>();
            var oldInput = new SortedDictionary<int, ushort>();
            var holding = new SortedDictionary<int, ushort>();
            int lineNo = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                lineNo++;
                string line = raw.Split('#')[0].Trim();
                if (line.Length == 0)
                    continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string kind = parts[0];
                long[] v;
                try
                {
                    v = parts.Skip(1).Select(ParseNumber).ToArray();
                }
                catch (FormatException)
                {
                    throw new FormatException($"{path}:{lineNo}: not a number in \"{raw}\"");
                }

                switch (kind)
                {
                    case "input": Need(v, 2, 2, path, lineNo); input[(int)v[0]] = (ushort)v[1]; break;
                    case "oldinput": Need(v, 2, 2, path, lineNo); oldInput[(int)v[0]] = (ushort)v[1]; break;
                    case "holding": Need(v, 2, 2, path, lineNo); holding[(int)v[0]] = (ushort)v[1]; break;
                    case "high": Need(v, 1, 1, path, lineNo); data.HighFrom = (int)v[0]; break;
                    case "event":
                        Need(v, 3, 3, path, lineNo);
                        data.Area("event").Records.Add(NewRecord(8, new[] { 32, 8, 8 }, v));
                        break;
                    case "chart":
                        Need(v, 16, 16, path, lineNo);
                        data.Area("chart").Records.Add(NewRecord(32, new[] { 32, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 16, 8, 8, 8 }, v));
                        break;
                    case "battery":
                        Need(v, 4, 4, path, lineNo);
                        data.Area("battery").Records.Add(NewRecord(8, new[] { 32, 8, 8, 8 }, v));
                        break;
                    case "oldevent":
                    case "oldchart":
                        Need(v, 4, 25, path, lineNo);
                        data.Area(kind).Records.Add(OldRecord(v[0], v[1], v[2], v[3], v.Skip(4).ToArray()));
                        break;
                    case "short":
                        Need(v, 3, 3, path, lineNo);
                        data.Area("short").Records.Add(new[] { (ushort)v[0], (ushort)((v[1] & 0xFF) | (v[2] & 0xFF) << 8) });
                        break;
                    default:
                        throw new FormatException($"{path}:{lineNo}: unknown item \"{kind}\"");
                }
            }
            data.Input = ToMap(input);
            data.OldInput = ToMap(oldInput);
            data.Holding = ToMap(holding);
            return data;
        }

        public RecordArea Area(string name) => Areas.Values.First(a => a.Name == name);

        /// <summary>
        /// New-path record: fields (bit widths, multiples of 8) big-endian, back to back, zero-padded
        /// to <paramref name="bytes"/>, packed into registers high byte first.
        /// </summary>
        public static ushort[] NewRecord(int bytes, int[] widths, long[] values)
        {
            var b = new byte[bytes];
            int pos = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                int n = widths[i] / 8;
                for (int k = 0; k < n; k++)
                    b[pos + k] = (byte)(values[i] >> (8 * (n - 1 - k)));
                pos += n;
            }
            var regs = new ushort[bytes / 2];
            for (int r = 0; r < regs.Length; r++)
                regs[r] = (ushort)(b[2 * r] << 8 | b[2 * r + 1]);
            return regs;
        }

        /// <summary>
        /// Old-path record, 16 registers by register rules: Sec 32 (first register = low word),
        /// Type 8, InOut 8, ErrorAlarm 32 (first register = low word), then one byte each for
        /// uacSr .. Crc (the first byte of a register is its low byte), the rest zero.
        /// </summary>
        public static ushort[] OldRecord(long sec, long type, long inOut, long errorAlarm, long[] bytes)
        {
            var regs = new ushort[16];
            regs[0] = (ushort)sec;
            regs[1] = (ushort)(sec >> 16);
            regs[2] = (ushort)((type & 0xFF) | (inOut & 0xFF) << 8);
            regs[3] = (ushort)errorAlarm;
            regs[4] = (ushort)(errorAlarm >> 16);
            for (int i = 0; i < bytes.Length && i < 21; i++)
                regs[5 + i / 2] |= (ushort)((bytes[i] & 0xFF) << (8 * (i % 2)));
            return regs;
        }

        private static ushort[] ToMap(SortedDictionary<int, ushort> values)
        {
            var map = new ushort[values.Count == 0 ? 0 : values.Keys.Max() + 1];
            foreach (var kv in values)
                map[kv.Key] = kv.Value;
            return map;
        }

        private static long ParseNumber(string s)
        {
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return long.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static void Need(long[] v, int min, int max, string path, int lineNo)
        {
            if (v.Length < min || v.Length > max)
                throw new FormatException($"{path}:{lineNo}: expected {min}..{max} numbers, got {v.Length}");
        }
    }

    /// <summary>One record area: record n (1 = oldest) at base + (n-1) * RegsPerRecord; beyond the store it reads 0.</summary>
    public class RecordArea
    {
        public RecordArea(string name, int regsPerRecord)
        {
            Name = name;
            RegsPerRecord = regsPerRecord;
        }

        public string Name { get; }
        public int RegsPerRecord { get; }
        public List<ushort[]> Records { get; } = new List<ushort[]>();

        public ushort Read(int offset)
        {
            int n = offset / RegsPerRecord;
            return n < Records.Count ? Records[n][offset % RegsPerRecord] : (ushort)0;
        }
    }
}
