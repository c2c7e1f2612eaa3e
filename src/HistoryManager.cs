/*
 * Runs historical alert requests over the server connection. GetHistory makes one HistoryImpl per
 * request, each with an id of "HA" plus a shared counter. Start registers the window in _windows
 * under that id and sends a set_config_info command, and every new connection from
 * ConnectionLifeCycle resends the request for each registered window. OpenChannel sends
 * history_listen once per connection, and its Response routes each incoming message by its WINDOW
 * attribute to the matching window, which hands alert rows to HistoryData and, on a finished
 * message, settles its state and leaves _windows. _mutex is held while _windows, _channelIsOpen
 * and the connection are changed.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class HistoryManager
    {
        /// <summary>
        /// Subscribes to OnConnection so each fresh server connection reaches this manager; before
        /// the first one, Start only registers a window and sends nothing.
        /// </summary>
        internal HistoryManager(ConnectionLifeCycle connectionLifeCycle)
        {
            connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
        }

        /// <summary>
        /// This can only be called from the event thread, to avoid lock/mutex problems
        /// because we don't know what magic can exist during a data callback.  I
        /// would probably benefit for some defensive coding here.  
        /// </summary>
        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            // Clearing _channelIsOpen first makes the next SendRequestNow send history_listen
            // again on the new connection before it resends each window's config.
            lock (_mutex)
            {
                _channelIsOpen = false;
                _serverConnection = serverConnection;
                // Only windows still in _windows are resent, that is, those started and not yet
                // stopped or finished.
                foreach (var window in _windows)
                {
                    window.Value.SendRequestNow();
                }
            }
        }

        /// <summary>
        /// Latest connection handed over by OnConnection; null until the first one arrives.
        /// </summary>
        private TalkWithServer _serverConnection;

        private readonly object _mutex = new object();

        /// <summary>
        /// Windows keyed by their HA id; Response looks up the WINDOW attribute here, and a name
        /// not present is dropped and counted.
        /// </summary>
        private readonly Dictionary<string, HistoryImpl> _windows = new Dictionary<string, HistoryImpl>();

        /// <summary>
        /// True once history_listen has been sent on the current connection; cleared on each new
        /// connection.
        /// </summary>
        private bool _channelIsOpen = false;

        /// <summary>
        /// The returned window is not registered and sends nothing until its Start is called.
        /// </summary>
        public History GetHistory(HistoryRequest request)
        {
            return new HistoryImpl(request, this);
        }

        private class HistoryImpl : History
        {
            /// <summary>
            /// Shared by all windows and incremented under a lock on the type, so the third window
            /// made in the process gets the id HA3.
            /// </summary>
            private static long _lastId = 0;
            /// <summary>
            /// This is how we will dispatch the messages that we get from the server.
            /// </summary>
            private readonly string _id;
            private HistoryManager _manager;

            public string Config { get; private set; }

            public string WindowName { get; private set; }

            public IList<ColumnInfo> Columns { get; private set; }

            /// <summary>
            /// RESTART id from the last alerts message; when non-empty it replaces the start time
            /// in the next request and makes a finished message set MoreAvailable.
            /// </summary>
            private string _startId = "";

            /// <summary>
            /// Copied from _perRequestCount on each Start and sent as long_history_max_count; zero
            /// before Start.
            /// </summary>
            private int _maxCount;

            private DateTime? _startTime;

            private DateTime? _endTime;
            private readonly int _perRequestCount;
            private const int MAX_PER_REQUEST_COUNT = 1000;

            public HistoryImpl(HistoryRequest request, HistoryManager manager)
            {
                lock(typeof(HistoryImpl))
                {
                    _lastId++;
                    _id = "HA" + _lastId;
                }
                Config = request.Config;
                _startTime = request.StartTime;
                _endTime = request.EndTime;
                _manager = manager;
                // Clamps the count into 1..1000: a null MaxCount gives 1000, 5000 gives 1000, and
                // 0 or -3 gives 1.
                _perRequestCount = request.MaxCount ?? MAX_PER_REQUEST_COUNT;
                if (_perRequestCount > MAX_PER_REQUEST_COUNT)
                {
                    _perRequestCount = MAX_PER_REQUEST_COUNT;
                }
                else if (_perRequestCount < 1)
                {
                    _perRequestCount = 1;
                }
            }

            /// <summary>
            /// Do what should be done when we are connected and ready for business.
            /// 
            /// The caller must hold the lock.
            /// </summary>
            public void SendRequestNow()
            {
                // Names and values alternate: each name string is followed by its value.
                var request = new List<object>();
                request.Add("command");
                request.Add("set_config_info");
                request.Add("window_id");
                request.Add(_id);
                request.Add("long_history");
                request.Add("1");
                request.Add("long_form");
                request.Add(Config);
                request.Add("custom_columns");
                request.Add(1);
                request.Add("non_filter_columns");
                request.Add(1);
                // A restart id from an earlier batch wins over the start time, so a second Start
                // continues where the previous batch ended; the end time is sent either way.
                if ("" != _startId)
                {
                    request.Add("long_history_start_id");
                    request.Add(_startId);
                }
                else if (_startTime.HasValue)
                {
                    request.Add("long_history_start_time");
                    request.Add(_startTime);
                }
                if (_endTime.HasValue)
                {
                    request.Add("long_history_end_time");
                    request.Add(_endTime);
                }
                request.Add("long_history_max_count");
                request.Add(_maxCount);
                // history_listen must be sent on this connection before the window's config;
                // OpenChannel sends it only once per connection.
                _manager.OpenChannel();
                // The connection itself goes along as the session, so Response can tell whether a
                // reply belongs to an older connection.
                _manager._serverConnection.SendMessage(TalkWithServer.CreateMessage(request.ToArray()), Response,
                    false, _manager._serverConnection);
            }

            /// <summary>
            /// thread not known
            /// </summary>
            private void Response(byte[] body, object session)
            {
                lock (_manager._mutex)
                {
                    // A reply is skipped only when it came from an older connection and the window
                    // is no longer Working; otherwise it updates the window's settings.
                    if (session != _manager._serverConnection 
                        && HistoryDisposition != HistoryDisposition.Working)
                    {   // A new connection has been created since this message was sent.
                        // We will have sent the request again, probably.
                        // Ignore this response.
                        return;
                    }
                    // A null body or unparsable XML leaves Config, WindowName and Columns
                    // unchanged.
                    var document = XmlHelper.Get(body);
                    if (null == document)
                    {
                        return;
                    }
                    var root = XmlHelper.Node(document, 0);
                    var status = XmlHelper.Node(root, "STATUS");
                    // A SHORT_FORM from the server replaces Config for later requests; WindowName
                    // becomes empty when the server omits it.
                    string possibleConfig = XmlHelper.Property(status, "SHORT_FORM");
                    if (null != possibleConfig)
                    {
                        Config = possibleConfig;
                    }
                    WindowName = XmlHelper.Property(status, "WINDOW_NAME", "");
                    var columns = new List<ColumnInfo>();
                    foreach (XmlNode column in XmlHelper.Enum(XmlHelper.Node(status, "COLUMNS")))
                    {
                        columns.Add(new ColumnInfo(column, "ALERT_WINDOW"));
                    }
                    // Columns is replaced as a whole read-only list, never changed in place.
                    Columns = columns.AsReadOnly();
                }
            }

            /// <summary>
            /// Add throws on a duplicate id, so a Start while the window is still Working throws;
            /// CanStart tells when a Start is expected.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    HistoryDisposition = HistoryDisposition.Working;
                    _manager._windows.Add(_id, this);
                    _maxCount = _perRequestCount;
                    if (null != _manager._serverConnection)
                    {   // We may have done this earlier, if it wasn't too early.
                        SendRequestNow();
                    }
                }
                // The state callback runs after the lock is released.
                SendStateChanged();
            }

            public void Stop()
            {
                // Since Stop may be called more than once we like to clean-up once, like a semaphore.
                // Since we'll be calling a callback in the thead we want to do that work outside the lock. 
                bool cleanup;
                // Only the first Stop while Working removes the window and tells the server; later
                // calls just keep the state Done.
                lock (_manager._mutex)
                {
                    cleanup = HistoryDisposition == HistoryDisposition.Working;
                    HistoryDisposition = HistoryDisposition.Done;
                    if (cleanup)
                    {
                        _manager._windows.Remove(_id);
                    }
                }
                if (cleanup)
                {
                    // remove_config_info goes, with no reply handler, on whatever connection is
                    // current; with no connection it is skipped.
                    var serverConnection = _manager._serverConnection;
                    if (null != serverConnection)
                    {
                        serverConnection.SendMessage(TalkWithServer.CreateMessage("command",
                            "remove_config_info", "window_id", _id), null, false, null, null);
                    }
                    SendStateChanged();
                }
            }

            private void SendStateChanged()
            {
                // Handler exceptions are swallowed so a failing listener cannot interrupt the
                // caller's state change.
                var callbackReference = HistoryStatus;
                if (null != callbackReference)
                {
                    try
                    {
                        callbackReference(this);
                    }
                    catch
                    { 
                    }
                }
            }

            /// <summary>
            /// Decode one alert into a RowData object.  This is very similar to 
            /// AlertCoder._RowData.DecodeAppend.  They both take advantage of the fact
            /// that the server sends one attribute for de data item, and the attribute
            /// names match the column names.
            /// </summary>
            static private RowData DecodeAlert(XmlNode asXml)
            {
                // Each XML attribute becomes one Data entry under its local name, so PRICE="3.5"
                // becomes Data["PRICE"] = "3.5".
                var alert = new RowData();
                foreach (XmlAttribute attribute in asXml.Attributes)
                {
                    alert.Data[attribute.LocalName] = attribute.Value;
                }
                return alert;
            }

            static private List<RowData> DecodeAlerts(XmlNode asXml)
            {
                var answer = new List<RowData>();
                foreach (XmlNode rowXml in XmlHelper.Enum(asXml))
                {
                    answer.Add(DecodeAlert(rowXml));
                }
                return answer;
            }

            private XmlNode _unknownMessageTypeDebug;

            public void ProcessServerMessage(XmlNode message)
            {
                switch (XmlHelper.Property(message, "TYPE", ""))
                {
                    case "alerts":
                        // The RESTART id is stored even when empty, which is how the finished case
                        // tells whether more history remains.
                        _startId = XmlHelper.Property(message, "RESTART", "");
                        var callback = this.HistoryData;
                        if (null != callback)
                        {
                            try
                            {
                                callback(DecodeAlerts(message), this);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "finished":
                        bool reportChange;
                        lock (_manager._mutex)
                        {
                            // A non-empty restart id gives MoreAvailable, so CanStart is true
                            // again; otherwise Done. The window leaves _windows either way, and
                            // the callback fires only on an actual change.
                            var newState = "" != _startId ? HistoryDisposition.MoreAvailable : HistoryDisposition.Done;
                            reportChange = HistoryDisposition != newState;
                            HistoryDisposition = newState;
                            _manager._windows.Remove(_id);										
                        }
                        if (reportChange)
                        {
							SendStateChanged();
                        }
                        break;
                    default:
                        // Any other message type is only kept in this field.
                        _unknownMessageTypeDebug = message;
                        break;
                }
            }

            public HistoryDisposition HistoryDisposition { get; private set; }

            public bool CanStart()
            {
                // True before the first send, or after a batch ended with more available.
                return HistoryDisposition.NotSent == HistoryDisposition
                       || HistoryDisposition.MoreAvailable == HistoryDisposition;
            }

            public event HistoryData HistoryData;

            public event HistoryStatus HistoryStatus;
        }

        /// <summary>
        /// Called with _mutex held, from SendRequestNow; the listen reply goes to this manager's
        /// Response rather than a window's, and the flag keeps it to one per connection.
        /// </summary>
        private void OpenChannel()
        {
            if (_channelIsOpen)
            {
                return;
            }
            _channelIsOpen = true;
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                "command", "history_listen"), Response, true);
        }

        private void Response(byte[] body, object unused)
        {
            // One reply may carry messages for several windows, each routed by its WINDOW
            // attribute.
            var document = XmlHelper.Get(body);
            if (null == document)
            {
                return;
            }
            XmlElement root = XmlHelper.Node(document, 0);
            foreach (XmlNode message in XmlHelper.Enum(root))
            {
                HistoryImpl window = null;
                // Only the lookup is locked; ProcessServerMessage runs outside the lock and takes
                // it itself where it needs it.
                lock (_mutex)
                {
                    var name = XmlHelper.Property(message, "WINDOW", "");
                    if (_windows.ContainsKey(name))
                    {
                        window = _windows[name];
                    }
                }
                if (null == window)
                {
                    // Messages for windows already stopped, finished or never registered are only
                    // counted.
                    _deletedWindowDataCount++;
                }
                else
                {
                    window.ProcessServerMessage(message);
                }
            }
        }

        private int _deletedWindowDataCount;
    }
}
