// A stand-in for the service's server. The real server can't be had here: this one answers the
// commands that the library sends, over the wire format described at the top of
// src/ServerConnection/TalkWithServer.cs, with replies computed from the request, from the
// accounts in its settings and from a small market-data table (market.csv). It listens on
// loopback only, with a second loopback port for its HTTP side.
//
// Login answers "bad username", "bad password" or "require payment"; only a test's own call to
// MarkPaid(name) makes an account answer "good". Other commands are answered only on a
// connection whose login answered "good".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace StandIn
{
    /// <summary>Marks a method of StandInServer that answers one command.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        public readonly string Name;
        /// <summary>True for the commands that are answered before a good login.</summary>
        public bool BeforeLogin;

        public CommandAttribute(string name)
        {
            Name = name;
        }
    }

    /// <summary>Marks a method of StandInServer that answers HTTP requests (returns null to pass).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HttpAttribute : Attribute
    {
    }

    public class HttpRequest
    {
        public string Method;
        /// <summary>As it came in the request line: a path, or an absolute URL through a proxy.</summary>
        public string Target;
        public Uri Url;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class HttpReply
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Body = new byte[0];
    }

    public class Account
    {
        public string Name;
        public string Password;
        public bool Paid;
        public int UserId;
        /// <summary>Notices for the user: (text, read, requires acknowledgement).</summary>
        public List<Tuple<string, bool, bool>> Notices = new List<Tuple<string, bool, bool>>();
        private readonly ConcurrentDictionary<string, object> _state = new ConcurrentDictionary<string, object>();

        /// <summary>Per-account state of one area (lists, profiles, journal ...).</summary>
        public T State<T>(string key) where T : new()
        {
            return (T)_state.GetOrAdd(key, _ => new T());
        }
    }

    /// <summary>One request as it came from the client.</summary>
    public class Request
    {
        public int Id;
        public bool Streaming;
        public Dictionary<string, byte[]> Raw = new Dictionary<string, byte[]>();
        public Client Client;

        /// <summary>The value as text, or null when it was not sent.</summary>
        public string this[string key]
        {
            get { return Raw.TryGetValue(key, out byte[] value) ? Encoding.UTF8.GetString(value) : null; }
        }

        public int Int(string key, int ifMissing)
        {
            return int.TryParse(this[key], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : ifMissing;
        }

        public double Double(string key, double ifMissing)
        {
            return double.TryParse(this[key], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : ifMissing;
        }

        public bool Reply(string body)
        {
            return Client.Send(Id, Encoding.UTF8.GetBytes(body));
        }

        public bool Reply(byte[] body)
        {
            return Client.Send(Id, body);
        }
    }

    /// <summary>One client connection.</summary>
    public class Client
    {
        private readonly TcpClient _tcp;
        private readonly Stream _stream;
        public volatile Account Account;
        public volatile bool LoggedIn;
        public volatile bool Closed;
        private readonly ConcurrentDictionary<string, object> _state = new ConcurrentDictionary<string, object>();

        public Client(TcpClient tcp)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        /// <summary>Per-connection state of one area (open windows, listen requests ...).</summary>
        public T State<T>(string key) where T : new()
        {
            return (T)_state.GetOrAdd(key, _ => new T());
        }

        public Stream Stream
        {
            get { return _stream; }
        }

        /// <summary>False once the connection is gone.</summary>
        public bool Send(int requestId, byte[] body)
        {
            if (Closed)
                return false;
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(4 + body.Length)).CopyTo(frame, 0);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(requestId)).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            try
            {
                lock (_stream)
                    _stream.Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception)
            {
                Close();
                return false;
            }
        }

        public void Close()
        {
            Closed = true;
            try
            {
                _tcp.Close();
            }
            catch (Exception)
            {
            }
        }
    }

    public partial class StandInServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly TcpListener _httpListener;
        private readonly ConcurrentDictionary<string, Account> _accounts = new ConcurrentDictionary<string, Account>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly Dictionary<string, Tuple<MethodInfo, CommandAttribute>> _commands = new Dictionary<string, Tuple<MethodInfo, CommandAttribute>>();
        private readonly List<MethodInfo> _httpHandlers = new List<MethodInfo>();
        private volatile bool _stopped;
        private int _nextUserId = 1000;

        /// <summary>The key the client uses to prove itself in the special login.</summary>
        public string ClientToServerKey = "";
        /// <summary>The key the server uses to prove itself in the special login.</summary>
        public string ServerToClientKey = "";

        public readonly MarketTable Market;

        /// <summary>Port 0 picks a free port; see Port and HttpPort after the start.</summary>
        public StandInServer(int port = 0, int httpPort = 0)
        {
            Market = MarketTable.Load(Path.Combine(Path.GetDirectoryName(typeof(StandInServer).Assembly.Location), "market.csv"));
            _listener = new TcpListener(IPAddress.Loopback, port);
            _httpListener = new TcpListener(IPAddress.Loopback, httpPort);
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                foreach (CommandAttribute command in method.GetCustomAttributes<CommandAttribute>())
                    _commands[command.Name] = Tuple.Create(method, command);
                if (method.GetCustomAttribute<HttpAttribute>() != null)
                    _httpHandlers.Add(method);
            }
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public int HttpPort
        {
            get { return ((IPEndPoint)_httpListener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            _httpListener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "StandIn accept" }.Start();
            new Thread(HttpAcceptLoop) { IsBackground = true, Name = "StandIn http" }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            _httpListener.Stop();
            DropClients();
        }

        public Account AddAccount(string name, string password)
        {
            var account = new Account { Name = name, Password = password, UserId = Interlocked.Increment(ref _nextUserId) };
            _accounts[name] = account;
            return account;
        }

        public Account FindAccount(string name)
        {
            if (null == name)
                return null;
            _accounts.TryGetValue(name, out Account account);
            return account;
        }

        /// <summary>
        /// Only for a test's own use: the account's login answers "good" from now on. The console
        /// start never calls this.
        /// </summary>
        public void MarkPaid(string name)
        {
            FindAccount(name).Paid = true;
        }

        /// <summary>Drops every client connection (the client sees a lost link).</summary>
        public void DropClients()
        {
            List<Client> clients;
            lock (_clients)
            {
                clients = new List<Client>(_clients);
                _clients.Clear();
            }
            foreach (Client client in clients)
                client.Close();
        }

        /// <summary>The number of connections that are open now.</summary>
        public int ClientCount
        {
            get
            {
                lock (_clients)
                    return _clients.Count(client => !client.Closed);
            }
        }

        private void AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient tcp;
                try
                {
                    tcp = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                tcp.NoDelay = true;
                var client = new Client(tcp);
                lock (_clients)
                    _clients.Add(client);
                new Thread(() => ClientLoop(client)) { IsBackground = true, Name = "StandIn client" }.Start();
            }
        }

        private void ClientLoop(Client client)
        {
            try
            {
                while (!client.Closed)
                {
                    byte[] frame = ReadExactly(client.Stream, 4);
                    if (null == frame)
                        break;
                    int length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(frame, 0));
                    byte[] payload = ReadExactly(client.Stream, length);
                    if (null == payload)
                        break;
                    Dispatch(client, DecodeRequest(client, payload));
                }
            }
            catch (Exception)
            {
            }
            client.Close();
            lock (_clients)
                _clients.Remove(client);
        }

        private static Request DecodeRequest(Client client, byte[] payload)
        {
            var request = new Request { Client = client };
            int at = 0;
            Func<int> readInt = () =>
            {
                int value = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(payload, at));
                at += 4;
                return value;
            };
            request.Id = readInt();
            request.Streaming = payload[at++] == 1;
            int count = readInt();
            for (int i = 0; i < count; i++)
            {
                int keyLength = readInt();
                string key = Encoding.UTF8.GetString(payload, at, keyLength);
                at += keyLength;
                int valueLength = readInt();
                var value = new byte[valueLength];
                Array.Copy(payload, at, value, 0, valueLength);
                at += valueLength;
                request.Raw[key] = value;
            }
            return request;
        }

        private void Dispatch(Client client, Request request)
        {
            // Commands with a subcommand (journal_command, ai_feed_command ...) are looked up by
            // "command/subcommand" first, then by the command alone, then by "*/subcommand" (a
            // subcommand that comes under whatever command name the caller passes).
            string command = request["command"] ?? "";
            Tuple<MethodInfo, CommandAttribute> handler;
            if (!_commands.TryGetValue(command + "/" + request["subcommand"], out handler) &&
                !_commands.TryGetValue(command, out handler) &&
                !_commands.TryGetValue("*/" + request["subcommand"], out handler))
                return;
            if (!handler.Item2.BeforeLogin && !client.LoggedIn)
                return;
            try
            {
                handler.Item1.Invoke(this, new object[] { request });
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("StandIn: " + command + " failed: " + (e.InnerException ?? e).Message);
            }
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

        private void HttpAcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient tcp;
                try
                {
                    tcp = _httpListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { ServeHttp(tcp); });
            }
        }

        /// <summary>One HTTP/1.0 exchange: the request line and headers, then one reply.</summary>
        private void ServeHttp(TcpClient tcp)
        {
            try
            {
                using (tcp)
                {
                    var stream = tcp.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0)
                            headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    var request = new HttpRequest { Method = requestLine[0], Target = requestLine.Length > 1 ? requestLine[1] : "/" };
                    headers.TryGetValue("Host", out string host);
                    request.Url = request.Target.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? new Uri(request.Target) : new Uri("http://" + (host ?? "127.0.0.1") + request.Target);
                    var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
                    foreach (string key in query.AllKeys.Where(key => null != key))
                        request.Query[key] = query[key];
                    HttpReply reply = null;
                    foreach (MethodInfo handler in _httpHandlers)
                    {
                        reply = (HttpReply)handler.Invoke(this, new object[] { request });
                        if (null != reply)
                            break;
                    }
                    reply = reply ?? new HttpReply { Status = 404, Body = Encoding.UTF8.GetBytes("not found") };
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + reply.Status + " " + (reply.Status == 200 ? "OK" : "Error") + "\r\n" +
                        "Content-Type: " + reply.ContentType + "\r\nContent-Length: " + reply.Body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(reply.Body, 0, reply.Body.Length);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("StandIn HTTP: " + e.Message);
            }
        }

        /// <summary>
        /// Calls action every period on a background thread while keepGoing holds; for the
        /// streaming replies.
        /// </summary>
        public void Repeat(TimeSpan period, Func<bool> keepGoing, Action action)
        {
            new Thread(() =>
            {
                while (!_stopped && keepGoing())
                {
                    Thread.Sleep(period);
                    if (_stopped || !keepGoing())
                        return;
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("StandIn: " + e.Message);
                    }
                }
            }) { IsBackground = true, Name = "StandIn repeat" }.Start();
        }
    }
}
