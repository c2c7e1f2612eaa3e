/*
 * Multiplexes several streaming alert windows over one shared listen request to the server.
 * GetAlerts builds a window; its Start opens the listen through CheckListenStatus if none is open,
 * registers the window in _windows under its "SA" id and sends the window's own ms_alert_start.
 * Each listen reply is split by the ID attribute of its DATA nodes and handed to the matching
 * window, and a RESTART node's NEXT_ID is kept for the next listen. When the listen ends with a
 * null body it is reopened and every window's config is resent. _mutex guards _windows and
 * _connection for both classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class StreamingAlertsManager
    {
        /// <summary>
        /// Also taken by the nested window class through _manager._mutex; Monitor locks are
        /// reentrant, so CheckListenStatus can run while Start or Response already holds it.
        /// </summary>
        private readonly object _mutex = new object();
        private readonly ISendManager _sendManager;
        /// <summary>
        /// The returned window is not registered and sends nothing until its Start is called.
        /// </summary>
        public StreamingAlerts GetAlerts(string config, bool saveToMru = false)
        {
            return new StreamingAlertsImpl(config, saveToMru, this);

        }
        private readonly Dictionary<string, StreamingAlertsImpl> _windows = new Dictionary<string, StreamingAlertsImpl>();
        /// <summary>
        /// A new Stopwatch is not running, so Elapsed stays zero and OnTimer does nothing until the
        /// first listen restarts it.
        /// </summary>
        private Stopwatch _timeoutStopwatch = new Stopwatch();
        /// <summary>
        /// Identity marker of the current listen request; null means no listen is open.
        /// </summary>
        private object _connection;
        private int _deletedWindowDataCount;
        /// <summary>
        /// Null until a RESTART node supplies one; sent as next_id with every new listen.
        /// </summary>
        private string _nextAlertId;
        internal StreamingAlertsManager(ConnectionLifeCycle connectionLifeCycle, ISendManager sendManager)
        {
            connectionLifeCycle.OnTimer += OnTimer;
            _sendManager = sendManager;
        }

        /// <summary>
        /// On each timer tick in LIVE_STATUS, if 15 seconds pass with no listen response while
        /// windows exist, the connection is soft reset; the stopwatch restarts either way so the
        /// check repeats every 15 seconds.
        /// </summary>
        private void OnTimer(ConnectionLifeCycle sender)
        {
            if (sender.Status != ConnectionLifeCycle.LIVE_STATUS)
                return;
            if (_timeoutStopwatch.Elapsed.TotalSeconds > 15)
            {
                if (_windows.Count > 0)
                {
                    sender.SoftReset();
                }
                _timeoutStopwatch.Restart();
            }
        }
        /// <summary>
        /// addInProgress lets Start open the listen before its window is in _windows, when the
        /// count may still be zero; a listen already open makes this return at once.
        /// </summary>
        private void CheckListenStatus(bool addInProgress)
        {
            lock (_mutex)
            {
                if (_connection != null)
                {
                    return;
                }
                if (_windows.Count == 0 && (!addInProgress))
                    return;
                // A fresh object per request, so Response can drop replies whose connection
                // argument is an older marker.
                var connection = new object();
                _connection = connection;
                _sendManager.SendMessage(
                    TalkWithServer.CreateMessage(new object[]
                        {"command", "ms_alert_listen", "next_id", _nextAlertId}), Response, true,
                    connection);
                _timeoutStopwatch.Restart();
                // Resends every registered window, e.g. after the previous listen closed; during
                // Start the new window is not yet listed and sends its own config afterwards.
                foreach (var value in _windows)
                {
                    value.Value.SendConfig();
                }

            }
        }

        private void Response(byte[] body, object connection)
        {
            if (_connection != connection) return; //If the connection is closed, we may be waiting for the respone to a cancelation.
            // A null body means this listen ended; the check is repeated under the lock because
            // another thread may already have replaced _connection.
            if (body == null)
            {
                lock (_mutex)
                {
                    if (_connection != connection) return;
                    _connection = null; //This one connection closed down.
                    // Reopens only if windows remain.
                    CheckListenStatus(false); //The old windows are still here.
                }
                return;
            }
            var xmlRoot = XmlHelper.Get(body);
            // An unparsable body is dropped without restarting the stopwatch, so it does not count
            // as activity.
            if (xmlRoot == null)
                return;
            _timeoutStopwatch.Restart();
            // Each DATA node names its window by ID; nodes for windows already removed only bump
            // _deletedWindowDataCount.
            foreach (XmlNode data in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(xmlRoot, 0), "DATA")))
            {
                StreamingAlertsImpl window = null;
                string cookie = XmlHelper.Property(data, "ID", "");
                lock (_mutex)
                {
                    if (_windows.ContainsKey(cookie))
                        window = _windows[cookie];
                }
                // SendAlerts runs outside the lock so listener code never executes while _mutex is
                // held.
                if (window == null)
                    _deletedWindowDataCount++;
                else
                    window.SendAlerts(data);
            }
            string newId = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(xmlRoot, 0), "RESTART"), "NEXT_ID", null);
            if (newId != null)
                _nextAlertId = newId;
        }

        /// <summary>
        /// Removes the window and sends ms_alert_stop with no reply handler; the shared listen
        /// stays open even when no windows remain.
        /// </summary>
        private void CancelById(string id)
        {
            lock (_mutex)
            {
                _windows.Remove(id);
                _sendManager.SendMessage(TalkWithServer.CreateMessage(new object[]{"command", "ms_alert_stop", "strategy_id", id}), null, false);
            }
        }
        private class StreamingAlertsImpl : StreamingAlerts
        {
            private static long _lastId = 0;
            private readonly string _id;
            private readonly StreamingAlertsManager _manager;
            private readonly bool _saveToMru;
            public string Config { get; private set; }
            public string WindowName { get; private set; }
            public IList<ColumnInfo> Columns { get; private set; }
            public event StreamingAlertsData StreamingAlertsData;
            public event StreamingAlertsConfig StreamingAlertsConfig;
            private bool _started;
            internal StreamingAlertsImpl(string config, bool saveToMru, StreamingAlertsManager manager)
            {
                _saveToMru = saveToMru;
                // Interlocked makes ids unique across threads, giving SA1, SA2 and so on.
                _id = "SA" + Interlocked.Increment(ref _lastId);
                Config = config;
                _manager = manager;
            }

            /// <summary>
            /// The reply goes to this window's Response, not the manager's listen handler.
            /// </summary>
            public void SendConfig()
            {
                _manager._sendManager.SendMessage(TalkWithServer.CreateMessage(new object[] {
                    "command", "ms_alert_start",
                    "strategy_id", _id,
                    "long_form", Config,
                    "save_to_mru", _saveToMru ? "1" : "0"
                }), Response, false, null);

            }

            /// <summary>
            /// Reply to ms_alert_start; Config is replaced by the server's SHORT_FORM, so later
            /// SendConfig calls send that short form as long_form.
            /// </summary>
            private void Response(byte[] body, object unused)
            {
                var xmlRoot = XmlHelper.Get(body);
                if (xmlRoot == null)
                    return;
                var status = XmlHelper.Node(XmlHelper.Node(xmlRoot, 0), "STATUS");
                string cookie = XmlHelper.Property(XmlHelper.Node(status, "CLIENT_COOKIE"), "VALUE", "");
                string config = XmlHelper.Property(status, "SHORT_FORM", "");
                string windowName = XmlHelper.Property(status, "WINDOW_NAME", "");
                List<ColumnInfo> columns = new List<ColumnInfo>();
                foreach (var column in XmlHelper.Enum(XmlHelper.Node(status, "COLUMNS")))
                {
                    columns.Add(new ColumnInfo(column, "ALERT_WINDOW"));
                }
                // The first reply always fires the event, because WindowName starts null and the
                // parsed name is at least an empty string.
                if ((config != Config) || (windowName != WindowName) || !ColumnInfo.Equal(columns, Columns))
                {
                    Config = config;
                    WindowName = windowName;
                    Columns = columns.AsReadOnly();
                    var streamingAlertsConfig = this.StreamingAlertsConfig;
                    if (streamingAlertsConfig != null)
                    {
                        try
                        {
                            streamingAlertsConfig(this);
                        }
                        catch { } //All of this is inside an event handler in the client code.  Ignore any problems we cause.
                    }
                }
            }
            /// <summary>
            /// Each attribute becomes one entry keyed by its local name; a repeated local name
            /// overwrites the earlier value.
            /// </summary>
            private static RowData DecodeAlert(XmlNode asXml)
            {
                var rowData = new RowData();
                foreach (System.Xml.XmlAttribute attribute in asXml.Attributes)
                {
                    rowData.Data[attribute.LocalName] = attribute.Value;
                }
                return rowData;
            }
            private static List<RowData> DecodeAlerts(XmlNode asXml)
            {
                var answer = new List<RowData>();
                foreach (XmlNode rowXml in XmlHelper.Enum(asXml))
                {
                    answer.Add(DecodeAlert(rowXml));
                }
                return answer;
            }
            /// <summary>
            /// Copying the delegate keeps a concurrent unsubscribe from nulling it between check
            /// and call; rows are decoded only when someone listens.
            /// </summary>
            public void SendAlerts(XmlNode asXml)
            {
                var listenerCopy = StreamingAlertsData;
                if (listenerCopy != null)
                {
                    try
                    {
                        listenerCopy(DecodeAlerts(asXml), this);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// The listen is opened before the window is added, and calling Start twice throws from
            /// Dictionary.Add on the duplicate id.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    _manager.CheckListenStatus(true);
                    _started = true;
                    _manager._windows.Add(_id, this);
                }
                // Sent outside the lock so the send does not hold _mutex.
                SendConfig();
            }
            public void Stop()
            {
                _manager.CancelById(_id);
                _started = false;
            }
        }
    }
}
