// Stand-in for the Modbus master library that PulsarDevice uses; this file holds the TCP byte
// pipe.
using System;
using System.IO;
using System.Net.Sockets;

namespace Modbus.IO
{
    /// <summary>
    /// The stream of a TcpClient, taken on first use because the client is handed over before it
    /// connects. Time-outs set earlier are applied to the stream when it is taken. Every failure
    /// of a read or write surfaces as IOException.
    /// </summary>
    internal sealed class TcpByteChannel : IByteChannel
    {
        private readonly TcpClient _client;
        private readonly object _streamLock = new object();
        private NetworkStream _stream;
        private int? _readTimeout;
        private int? _writeTimeout;

        public TcpByteChannel(TcpClient client)
        {
            _client = client;
        }

        public int ReadTimeout
        {
            get { return _readTimeout ?? _client.ReceiveTimeout; }
            set
            {
                lock (_streamLock)
                {
                    _readTimeout = value;
                    if (_stream != null)
                        _stream.ReadTimeout = value;
                }
            }
        }

        public int WriteTimeout
        {
            get { return _writeTimeout ?? _client.SendTimeout; }
            set
            {
                lock (_streamLock)
                {
                    _writeTimeout = value;
                    if (_stream != null)
                        _stream.WriteTimeout = value;
                }
            }
        }

        private NetworkStream Stream
        {
            get
            {
                lock (_streamLock)
                {
                    if (_stream == null)
                    {
                        var stream = _client.GetStream();
                        if (_readTimeout.HasValue)
                            stream.ReadTimeout = _readTimeout.Value;
                        if (_writeTimeout.HasValue)
                            stream.WriteTimeout = _writeTimeout.Value;
                        _stream = stream;
                    }
                    return _stream;
                }
            }
        }

        public void Write(byte[] data)
        {
            Guard(() => Stream.Write(data, 0, data.Length));
        }

        public void Read(byte[] buffer, int offset, int count)
        {
            Guard(() =>
            {
                while (count > 0)
                {
                    var read = Stream.Read(buffer, offset, count);
                    if (read == 0)
                        throw new IOException("The connection was closed by the device.");
                    offset += read;
                    count -= read;
                }
            });
        }

        public void DiscardInput()
        {
            Guard(() =>
            {
                var buffer = new byte[256];
                while (_client.Available > 0)
                    Stream.Read(buffer, 0, Math.Min(buffer.Length, _client.Available));
            });
        }

        public void Close()
        {
            _client.Close();
        }

        /// <summary>
        /// A time-out, a reset or a closed client all become IOException, as NetworkStream gives
        /// for a time-out.
        /// </summary>
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (SocketException e)
            {
                throw new IOException(e.Message, e);
            }
            catch (ObjectDisposedException e)
            {
                throw new IOException("The connection is closed.", e);
            }
        }
    }
}
