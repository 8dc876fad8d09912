// Stand-in for the power supply: one device answering Modbus FC03/FC04/FC16 for unit 1 on
// 127.0.0.1, with Modbus TCP (MBAP) framing, or RTU framing over TCP in old-device mode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceSimulator
{
    /// <summary>What the next answers do wrong (see <see cref="Simulator.FailNext"/>).</summary>
    public enum FaultKind
    {
        /// <summary>A broken frame: wrong CRC in RTU mode, wrong transaction id on Modbus TCP.</summary>
        BadFrame,
        /// <summary>An exception response with the given code.</summary>
        Exception,
        /// <summary>No answer at all; the client's read times out.</summary>
        NoAnswer,
    }

    public class Simulator : IDisposable
    {
        public const byte UnitId = 1;
        public const ushort AkkuTestRegister = 0x7F00;

        private readonly object _sync = new object();
        private readonly DeviceData _data;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private Thread _acceptThread;
        private FaultKind _faultKind;
        private int _faultCount;
        private byte _faultCode;
        private int _akkuTestCount;
        private int _requestCount;

        /// <summary>Loads the data file; by default device.txt next to this assembly.</summary>
        public Simulator(string dataFile = null)
        {
            DataFile = dataFile ?? Path.Combine(Path.GetDirectoryName(typeof(Simulator).Assembly.Location), "device.txt");
            _data = DeviceData.Load(DataFile);
        }

        /// <summary>One line per request (and per start/stop), for the console or a test log.</summary>
        public event Action<string> Log;

        public string DataFile { get; }

        /// <summary>The listening port (set by Start; the chosen one when started with port 0).</summary>
        public int Port { get; private set; }

        /// <summary>Old device (EN54): RTU framing over TCP, the old input map, silent on Modbus TCP frames.</summary>
        public bool OldDevice { get; set; }

        /// <summary>No LCD: FC04 requests that touch the high input registers get exception 2.</summary>
        public bool LowRegistersOnly { get; set; }

        /// <summary>Number of FC16 writes of 1 to holding 0x7F00 (battery test starts).</summary>
        public int AkkuTestCount { get { lock (_sync) return _akkuTestCount; } }

        /// <summary>Number of requests to unit 1 received, answered or not (faults included).</summary>
        public int RequestCount { get { lock (_sync) return _requestCount; } }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "DeviceSimulator accept" };
            _acceptThread.Start();
            Write($"listening on 127.0.0.1:{Port}, {(OldDevice ? "old device, RTU over TCP" : "new device, Modbus TCP")}{(LowRegistersOnly ? ", low registers only" : "")}");
        }

        public void Stop()
        {
            if (_listener == null)
                return;
            _listener.Stop();
            _listener = null;
            lock (_clients)
            {
                foreach (var c in _clients)
                    c.Close();
                _clients.Clear();
            }
            _acceptThread.Join(2000);
            Write("stopped");
        }

        public void Dispose() => Stop();

        /// <summary>Input register of the current mode's map (new or old device).</summary>
        public void SetInput(ushort register, ushort value)
        {
            lock (_sync) InputMap[register] = value;
        }

        public ushort GetInput(ushort register)
        {
            lock (_sync) return InputMap[register];
        }

        public void SetHolding(ushort register, ushort value)
        {
            lock (_sync) _data.Holding[register] = value;
        }

        public ushort GetHolding(ushort register)
        {
            lock (_sync) return _data.Holding[register];
        }

        /// <summary>
        /// The next <paramref name="count"/> requests (on any connection) fail as given. A broken frame
        /// still carries out the request (a write is stored); an exception or no answer does not.
        /// </summary>
        public void FailNext(FaultKind kind, int count = 1, byte exceptionCode = 4)
        {
            lock (_sync)
            {
                _faultKind = kind;
                _faultCount = count;
                _faultCode = exceptionCode;
            }
        }

        private ushort[] InputMap => OldDevice ? _data.OldInput : _data.Input;

        private void AcceptLoop()
        {
            var listener = _listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // Stop() closed the listener
                }
                client.NoDelay = true;
                lock (_clients)
                    _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "DeviceSimulator client" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            var buffer = new List<byte>();
            var chunk = new byte[512];
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    int n = stream.Read(chunk, 0, chunk.Length);
                    if (n <= 0)
                        break;
                    for (int i = 0; i < n; i++)
                        buffer.Add(chunk[i]);
                    while (OldDevice ? NextRtu(buffer, stream) : NextMbap(buffer, stream))
                    {
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is InvalidDataException)
            {
                // the client went away, Stop() closed it, or it sent something that is not Modbus TCP
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>Takes one MBAP frame off the buffer and answers it; false when more bytes are needed.</summary>
        private bool NextMbap(List<byte> buffer, Stream stream)
        {
            if (buffer.Count < 7)
                return false;
            int protocol = buffer[2] << 8 | buffer[3];
            int length = buffer[4] << 8 | buffer[5];
            if (protocol != 0 || length < 2 || length > 254)
                throw new InvalidDataException("not a Modbus TCP frame");
            if (buffer.Count < 6 + length)
                return false;
            byte[] frame = buffer.GetRange(0, 6 + length).ToArray();
            buffer.RemoveRange(0, 6 + length);

            byte unit = frame[6];
            byte[] pdu = new byte[length - 1];
            Array.Copy(frame, 7, pdu, 0, pdu.Length);
            byte[] answer = Answer("tcp", unit, pdu, out bool badFrame);
            if (answer == null)
                return true;

            int tid = (frame[0] << 8 | frame[1]) + (badFrame ? 1 : 0);
            var response = new byte[7 + answer.Length];
            response[0] = (byte)(tid >> 8);
            response[1] = (byte)tid;
            response[4] = (byte)((answer.Length + 1) >> 8);
            response[5] = (byte)(answer.Length + 1);
            response[6] = unit;
            Array.Copy(answer, 0, response, 7, answer.Length);
            stream.Write(response, 0, response.Length);
            return true;
        }

        /// <summary>
        /// Takes one RTU frame (address, PDU, CRC16) off the buffer and answers it; false when more
        /// bytes are needed. Anything whose CRC does not match, a Modbus TCP frame included, is
        /// dropped silently, as a serial device would.
        /// </summary>
        private bool NextRtu(List<byte> buffer, Stream stream)
        {
            if (buffer.Count < 8)
                return false;
            int size = 8;
            if (buffer[1] == 16)
            {
                size = 9 + buffer[6];
                if (buffer.Count < size)
                    return false;
            }
            byte[] frame = buffer.GetRange(0, size).ToArray();
            ushort crc = Crc16(frame, size - 2);
            if (frame[size - 2] != (byte)crc || frame[size - 1] != (byte)(crc >> 8))
            {
                Write($"rtu: dropped {buffer.Count} bytes without a valid RTU frame");
                buffer.Clear();
                return false;
            }
            buffer.RemoveRange(0, size);

            byte[] pdu = new byte[size - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            byte[] answer = Answer("rtu", frame[0], pdu, out bool badFrame);
            if (answer == null)
                return true;

            var response = new byte[answer.Length + 3];
            response[0] = frame[0];
            Array.Copy(answer, 0, response, 1, answer.Length);
            crc = Crc16(response, response.Length - 2);
            if (badFrame)
                crc ^= 0xFFFF;
            response[response.Length - 2] = (byte)crc;
            response[response.Length - 1] = (byte)(crc >> 8);
            stream.Write(response, 0, response.Length);
            return true;
        }

        /// <summary>The response PDU for a request PDU, or null for no answer.</summary>
        private byte[] Answer(string framing, byte unit, byte[] pdu, out bool badFrame)
        {
            badFrame = false;
            string request = Describe(pdu);
            if (unit != UnitId)
            {
                Write($"{framing} unit {unit} {request} -> no answer (not unit {UnitId})");
                return null;
            }

            byte[] answer;
            string result;
            lock (_sync)
            {
                _requestCount++;
                FaultKind? fault = null;
                if (_faultCount > 0)
                {
                    _faultCount--;
                    fault = _faultKind;
                }
                if (fault == FaultKind.NoAnswer)
                {
                    answer = null;
                    result = "no answer (fault)";
                }
                else if (fault == FaultKind.Exception)
                {
                    answer = new[] { (byte)(pdu[0] | 0x80), _faultCode };
                    result = $"exception {_faultCode} (fault)";
                }
                else
                {
                    answer = Execute(pdu, out result);
                    badFrame = fault == FaultKind.BadFrame;
                    if (badFrame)
                        result += ", broken frame (fault)";
                }
            }
            Write($"{framing} {request} -> {result}");
            return answer;
        }

        /// <summary>Runs one request against the maps and stores (caller holds the lock).</summary>
        private byte[] Execute(byte[] pdu, out string result)
        {
            byte fc = pdu[0];
            if (fc != 3 && fc != 4 && fc != 16)
                return Fail(fc, 1, out result);
            if (pdu.Length < 5)
                return Fail(fc, 3, out result);
            int start = pdu[1] << 8 | pdu[2];
            int count = pdu[3] << 8 | pdu[4];

            if (fc == 16)
            {
                if (count < 1 || count > 123 || pdu.Length != 6 + 2 * count || pdu[5] != 2 * count)
                    return Fail(fc, 3, out result);
                var values = new ushort[count];
                for (int i = 0; i < count; i++)
                    values[i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                if (start == AkkuTestRegister && count == 1)
                {
                    if (values[0] == 1)
                        _akkuTestCount++;
                    result = values[0] == 1 ? $"battery test started ({_akkuTestCount})" : "written (battery test register, not 1)";
                }
                else if (start + count <= _data.Holding.Length)
                {
                    Array.Copy(values, 0, _data.Holding, start, count);
                    result = "written " + string.Join(" ", values);
                }
                else
                {
                    return Fail(fc, 2, out result);
                }
                return new[] { fc, pdu[1], pdu[2], pdu[3], pdu[4] };
            }

            if (count < 1 || count > 125)
                return Fail(fc, 3, out result);
            Func<int, ushort> read = Find(fc, start, count);
            if (read == null)
                return Fail(fc, 2, out result);
            var answer = new byte[2 + 2 * count];
            answer[0] = fc;
            answer[1] = (byte)(2 * count);
            var shown = new List<string>();
            for (int i = 0; i < count; i++)
            {
                ushort v = read(start + i);
                answer[2 + 2 * i] = (byte)(v >> 8);
                answer[3 + 2 * i] = (byte)v;
                if (i < 16)
                    shown.Add(v.ToString());
            }
            result = string.Join(" ", shown) + (count > 16 ? " ..." : "");
            return answer;
        }

        /// <summary>Where a read of start..start+count-1 is served from, or null for exception 2.</summary>
        private Func<int, ushort> Find(byte fc, int start, int count)
        {
            int last = start + count - 1;
            if (fc == 3)
                return last < _data.Holding.Length ? r => _data.Holding[r] : (Func<int, ushort>)null;

            ushort[] map = InputMap;
            if (last < map.Length)
            {
                if (LowRegistersOnly && !OldDevice && last >= _data.HighFrom)
                    return null;
                return r => map[r];
            }
            foreach (var area in _data.Areas)
            {
                if (start >= area.Key && last < area.Key + DeviceData.AreaSize)
                    return r => area.Value.Read(r - area.Key);
            }
            return null;
        }

        private static byte[] Fail(byte fc, byte code, out string result)
        {
            result = "exception " + code;
            return new[] { (byte)(fc | 0x80), code };
        }

        private static string Describe(byte[] pdu)
        {
            if (pdu.Length < 5)
                return $"FC{pdu[0]:D2} (short request)";
            int start = pdu[1] << 8 | pdu[2];
            int count = pdu[3] << 8 | pdu[4];
            return $"FC{pdu[0]:D2} 0x{start:X4} x{count}";
        }

        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private void Write(string line) => Log?.Invoke(line);
    }
}
