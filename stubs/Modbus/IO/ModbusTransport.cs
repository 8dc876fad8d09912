// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the transport:
// one request at a time, retries, time-outs, logging and closing.
using System;
using System.IO;
using System.Threading;

namespace Modbus.IO
{
    /// <summary>
    /// Sends a request and reads its answer under a lock, so the master can be used from several
    /// threads. A failed attempt (IOException, TimeoutException, FormatException) is repeated up
    /// to Retries more times, WaitToRetryMilliseconds apart. The log events are raised outside
    /// the lock: a handler may wait for a thread that waits for the lock.
    /// </summary>
    public class ModbusTransport : IDisposable
    {
        private const byte SlaveDeviceBusy = 6;

        private readonly object _requestLock = new object();
        private readonly IByteChannel _channel;
        private readonly IFraming _framing;
        private ushort _transactionId;
        private int _closed;

        internal ModbusTransport(IByteChannel channel, IFraming framing)
        {
            _channel = channel;
            _framing = framing;
            Retries = 3;
            WaitToRetryMilliseconds = 100;
        }

        /// <summary>
        /// A sent frame, as hex.
        /// </summary>
        public event Action<string> LogEventOut;

        /// <summary>
        /// A received frame, as hex.
        /// </summary>
        public event Action<string> LogEventIn;

        /// <summary>
        /// A failed attempt.
        /// </summary>
        public event Action<string> LogError;

        /// <summary>
        /// Further attempts after a failed one; 3 by default.
        /// </summary>
        public int Retries { get; set; }

        public int WaitToRetryMilliseconds { get; set; }

        /// <summary>
        /// When set, a "slave device busy" answer (exception code 6) is repeated like a failed
        /// attempt; otherwise it is thrown at once.
        /// </summary>
        public bool SlaveBusyUsesRetryCount { get; set; }

        /// <summary>
        /// The read time-out of the TCP stream or serial port, in milliseconds.
        /// </summary>
        public int ReadTimeout
        {
            get { return _channel.ReadTimeout; }
            set { _channel.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _channel.WriteTimeout; }
            set { _channel.WriteTimeout = value; }
        }

        /// <summary>
        /// Closes the TcpClient or SerialPort, which ends a pending read. May be called more than
        /// once and from any thread.
        /// </summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 0)
                _channel.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Sends the request PDU and returns the answer PDU, with retries. An exception answer is
        /// thrown as SlaveException.
        /// </summary>
        internal byte[] Execute(byte slaveAddress, byte[] requestPdu, int responsePduLength)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    var responsePdu = Transact(slaveAddress, requestPdu, responsePduLength);
                    Check(requestPdu[0], responsePdu, responsePduLength);
                    return responsePdu;
                }
                catch (Exception e) when (IsRetried(e))
                {
                    Raise(LogError, e.Message);
                    if (attempt >= Retries || _closed != 0)
                        throw;
                }
                catch (Exception e)
                {
                    Raise(LogError, e.Message);
                    throw;
                }

                if (WaitToRetryMilliseconds > 0)
                    Thread.Sleep(WaitToRetryMilliseconds);
            }
        }

        private byte[] Transact(byte slaveAddress, byte[] requestPdu, int responsePduLength)
        {
            byte[] request = null;
            byte[] response = null;
            try
            {
                lock (_requestLock)
                {
                    if (_closed != 0)
                        throw new ObjectDisposedException(nameof(ModbusTransport));

                    request = _framing.BuildRequest(slaveAddress, requestPdu, ++_transactionId);
                    _channel.DiscardInput();
                    _channel.Write(request);
                    response = _framing.ReadResponse(_channel, slaveAddress, responsePduLength, _transactionId);
                }
            }
            finally
            {
                // The lock is released here already.
                if (request != null)
                    Raise(LogEventOut, "Tx: " + Hex.Dump(request));
                if (response != null)
                    Raise(LogEventIn, "Rx: " + Hex.Dump(response));
            }
            return _framing.Pdu(response);
        }

        private static void Check(byte function, byte[] responsePdu, int responsePduLength)
        {
            if (responsePdu.Length == 2 && responsePdu[0] == (function | 0x80))
                throw new SlaveException(function, responsePdu[1]);
            if (responsePdu.Length != responsePduLength || responsePdu[0] != function)
                throw new IOException("The response does not answer function " + function + ": " + Hex.Dump(responsePdu) + ".");
        }

        private bool IsRetried(Exception e)
        {
            var slaveException = e as SlaveException;
            if (slaveException != null)
                return SlaveBusyUsesRetryCount && slaveException.SlaveExceptionCode == SlaveDeviceBusy;
            return e is IOException || e is TimeoutException || e is FormatException;
        }

        private static void Raise(Action<string> handler, string line)
        {
            if (handler != null)
                handler(line);
        }
    }
}
