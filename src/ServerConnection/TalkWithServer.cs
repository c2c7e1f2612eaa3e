// The wire format between the library and the service's server.
//
// Every frame is a 4-byte big-endian length N followed by N bytes. All integers are 4-byte
// big-endian.
//
// A request (client to server):
//   request id     (int, unique on the connection)
//   flags          (1 byte: 1 when the client keeps listening for more than one reply)
//   pair count     (int)
//   pairs          (for each: key length (int), key (UTF-8), value length (int), value bytes)
//
// A reply (server to client):
//   request id     (int, the id of the request that it answers)
//   body           (the rest of the frame; usually UTF-8 XML, JSON or text)
//
// A streaming request may get any number of replies; a non-streaming one gets one. The server
// never sends a reply that no request asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// One connection to the server. Messages sent while connecting go out once connected, in
    /// order. Each reply goes to the response of the request that it answers.
    /// </summary>
    public class TalkWithServer
    {
        public enum Status
        {
            CONNECTING,
            CONNECTED,
            /// <summary>The connection failed, dropped or was disconnected; it never comes back.</summary>
            BAD,
            Dead = BAD
        }

        /// <summary>A reply's body, or null when the connection ended before the reply.</summary>
        public delegate void Response(byte[] body, object clientId);

        public class CancelToken
        {
            private volatile bool _cancelled;

            /// <summary>No response of the request runs after this.</summary>
            public void Cancel()
            {
                _cancelled = true;
            }

            public bool IsCancelled
            {
                get { return _cancelled; }
            }
        }

        public interface IListener
        {
            void OnDisconnected(string errorMessage);
            void OnAutoRetry(string errorMessage);
            void OnMessagePreview(PreviewArgs args);
        }

        public struct PreviewArgs
        {
            public byte[] body;
            public DateTime originalTimestamp;
            public Dictionary<string, byte[]> originalRequest;
        }

        /// <summary>
        /// A request: key/value pairs. A value can be built up in pieces, as a list of
        /// statements ("within" = "AAPL;MSFT;").
        /// </summary>
        public class Message : Dictionary<string, byte[]>
        {
            private string _lastKey;

            public void AppendValue(string key, object value)
            {
                _lastKey = key;
                Append(key, Encode(value));
            }

            /// <summary>Ends the value that was appended last.</summary>
            public void AppendStatement(string text)
            {
                if (null != _lastKey)
                    Append(_lastKey, Encoding.UTF8.GetBytes(text));
            }

            private void Append(string key, byte[] more)
            {
                TryGetValue(key, out byte[] before);
                var all = new byte[(before?.Length ?? 0) + more.Length];
                before?.CopyTo(all, 0);
                more.CopyTo(all, all.Length - more.Length);
                this[key] = all;
            }
        }

        /// <summary>
        /// Key/value pairs to a message. A null value drops its pair. Strings are UTF-8, bools
        /// "1"/"0", numbers invariant, dates time_t.
        /// </summary>
        public static Message CreateMessage(params object[] keysAndValues)
        {
            var message = new Message();
            for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
            {
                if (null != keysAndValues[i + 1])
                    message[Convert.ToString(keysAndValues[i], CultureInfo.InvariantCulture)] = Encode(keysAndValues[i + 1]);
            }
            return message;
        }

        private static byte[] Encode(object value)
        {
            switch (value)
            {
                case byte[] bytes:
                    return bytes;
                case bool flag:
                    return Encoding.UTF8.GetBytes(flag ? "1" : "0");
                case DateTime time:
                    return Encoding.UTF8.GetBytes(MiscSupport.ServerFormats.ToTimeT(time).ToString(CultureInfo.InvariantCulture));
                case IFormattable number:
                    return Encoding.UTF8.GetBytes(number.ToString(null, CultureInfo.InvariantCulture));
                default:
                    return Encoding.UTF8.GetBytes(value.ToString());
            }
        }

        public static string BytesToStr(byte[] bytes)
        {
            return null == bytes ? null : Encoding.UTF8.GetString(bytes);
        }

        private class Pending
        {
            public Dictionary<string, byte[]> Message;
            public Response Response;
            public bool Streaming;
            public object ClientId;
            public CancelToken CancelToken;
            public DateTime Timestamp;
        }

        private readonly IConnectionFactory _factory;
        private readonly IListener _listener;
        private readonly object _mutex = new object();
        private readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>();
        private readonly List<byte[]> _unsent = new List<byte[]>();
        private volatile Status _status = Status.CONNECTING;
        private Stream _stream;
        private int _nextId;
        private bool _disconnectRequested;

        public TalkWithServer(IConnectionFactory factory, IListener listener)
        {
            _factory = factory;
            _listener = listener;
        }

        public Status GetStatus()
        {
            return _status;
        }

        /// <summary>Opens the connection on a thread of its own; returns at once.</summary>
        public void Connect()
        {
            new Thread(Run) { IsBackground = true, Name = "TalkWithServer" }.Start();
        }

        /// <summary>Ends the connection. Every pending response gets a null body once.</summary>
        public void Disconnect()
        {
            lock (_mutex)
                _disconnectRequested = true;
            Die(null);
        }

        public void SendMessage(Dictionary<string, byte[]> message, Response response = null, bool streaming = false,
                                object clientId = null, CancelToken cancelToken = null)
        {
            var pending = new Pending
            {
                Message = message, Response = response, Streaming = streaming, ClientId = clientId,
                CancelToken = cancelToken, Timestamp = DateTime.Now
            };
            Stream stream;
            byte[] frame;
            lock (_mutex)
            {
                if (_status == Status.Dead)
                {
                    ThreadPool.QueueUserWorkItem(delegate { Deliver(pending, null); });
                    return;
                }
                int id = ++_nextId;
                _pending[id] = pending;
                frame = EncodeRequest(id, streaming, message);
                stream = _stream;
                if (null == stream)
                {
                    _unsent.Add(frame);
                    return;
                }
            }
            Write(stream, frame);
        }

        private static byte[] EncodeRequest(int id, bool streaming, Dictionary<string, byte[]> message)
        {
            var body = new MemoryStream();
            WriteInt(body, id);
            body.WriteByte((byte)(streaming ? 1 : 0));
            WriteInt(body, message.Count);
            foreach (var pair in message)
            {
                byte[] key = Encoding.UTF8.GetBytes(pair.Key);
                WriteInt(body, key.Length);
                body.Write(key, 0, key.Length);
                WriteInt(body, pair.Value.Length);
                body.Write(pair.Value, 0, pair.Value.Length);
            }
            var frame = new MemoryStream();
            WriteInt(frame, (int)body.Length);
            body.WriteTo(frame);
            return frame.ToArray();
        }

        private static void WriteInt(Stream stream, int value)
        {
            byte[] bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
            stream.Write(bytes, 0, 4);
        }

        private void Write(Stream stream, byte[] frame)
        {
            try
            {
                lock (stream)
                {
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();
                }
            }
            catch (Exception e)
            {
                Die("Write failed: " + e.Message);
            }
        }

        private void Run()
        {
            Stream stream;
            try
            {
                stream = _factory.CreateConnection();
            }
            catch (Exception e)
            {
                Die("Unable to connect: " + e.Message);
                return;
            }
            // The stream's lock is held from publishing it until the frames queued while
            // connecting are written, so no other send can overtake them.
            lock (stream)
            {
                List<byte[]> unsent;
                lock (_mutex)
                {
                    if (_status == Status.Dead)
                    {
                        stream.Dispose();
                        return;
                    }
                    _stream = stream;
                    _status = Status.CONNECTED;
                    unsent = new List<byte[]>(_unsent);
                    _unsent.Clear();
                }
                foreach (byte[] frame in unsent)
                    Write(stream, frame);
            }
            try
            {
                while (true)
                {
                    byte[] frame = ReadFrame(stream);
                    if (null == frame)
                    {
                        Die("Connection closed by the server.");
                        return;
                    }
                    int id = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(frame, 0));
                    var body = new byte[frame.Length - 4];
                    Array.Copy(frame, 4, body, 0, body.Length);
                    Pending pending;
                    lock (_mutex)
                    {
                        if (_pending.TryGetValue(id, out pending) && !pending.Streaming)
                            _pending.Remove(id);
                    }
                    _listener?.OnMessagePreview(new PreviewArgs
                    {
                        body = body, originalTimestamp = pending?.Timestamp ?? DateTime.Now, originalRequest = pending?.Message
                    });
                    if (null != pending)
                        Deliver(pending, body);
                }
            }
            catch (Exception e)
            {
                Die("Connection lost: " + e.Message);
            }
        }

        private static byte[] ReadFrame(Stream stream)
        {
            byte[] header = ReadExactly(stream, 4);
            if (null == header)
                return null;
            int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
            if (length < 4)
                throw new IOException("Bad frame length " + length);
            return ReadExactly(stream, length);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read <= 0)
                    return null;
                done += read;
            }
            return buffer;
        }

        private static void Deliver(Pending pending, byte[] body)
        {
            if (null == pending.Response || (null != pending.CancelToken && pending.CancelToken.IsCancelled))
                return;
            try
            {
                pending.Response(body, pending.ClientId);
            }
            catch
            {
                // A failing response must not stop the other replies.
            }
        }

        /// <summary>
        /// Ends the connection once: the status turns dead and every pending response gets a null
        /// body. A drop (a message) is reported to the listener; a Disconnect is not.
        /// </summary>
        private void Die(string errorMessage)
        {
            List<Pending> pending;
            Stream stream;
            bool report;
            lock (_mutex)
            {
                if (_status == Status.Dead)
                    return;
                _status = Status.Dead;
                pending = new List<Pending>(_pending.Values);
                _pending.Clear();
                _unsent.Clear();
                stream = _stream;
                report = !_disconnectRequested && null != errorMessage;
            }
            try
            {
                stream?.Dispose();
            }
            catch
            {
            }
            foreach (Pending request in pending)
                Deliver(request, null);
            if (report)
                _listener?.OnDisconnected(errorMessage);
        }
    }
}
