/*
 * Runs top list windows over one shared listen channel on the current server connection. Start
 * registers a window under its "TL" id and, when a live connection is stored, sends
 * top_list_start, which first opens the top_list_listen channel if it is not yet open on that
 * connection. Each channel message carries a WINDOW attribute that routes it to its window, where
 * TYPE "data" delivers decoded rows and "info" rebuilds the window's TopListInfo and raises
 * TopListStatus. Every new connection marks the channel closed and resends all registered windows.
 * _mutex guards _windows, _serverConnection and _channelIsOpen.
 */
using System.Collections.Generic;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class TopListManager
    {
        private readonly object _mutex = new object();
        /// <summary>
        /// Null until a connection arrives in LIVE_STATUS; Start and Stop send only while it is
        /// set.
        /// </summary>
        private TalkWithServer _serverConnection;
        private ConnectionLifeCycle _connectionLifeCycle;
        private readonly Dictionary<string, TopListImpl> _windows = new Dictionary<string, TopListImpl>();
        /// <summary>
        /// True once top_list_listen has been sent on the current connection; each new connection
        /// resets it.
        /// </summary>
        private bool _channelIsOpen;
        private int _deletedWindowDataCount;

        /// <summary>
        /// The returned window is unregistered and sends nothing until Start.
        /// </summary>
        public TopList GetTopList(string request, bool saveToMru)
        {
            return new TopListImpl(request, saveToMru, this);
        }
        internal TopListManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            connectionLifeCycle.OnConnection += connectionLifeCycle_OnConnection;
        }

        /// <summary>
        /// A new connection means the old channel is gone, so it is marked closed and every
        /// registered window is resent. Outside LIVE_STATUS the connection is not stored, so
        /// nothing is sent.
        /// </summary>
        void connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            lock (_mutex)
            {
                _channelIsOpen = false;
                if (ConnectionLifeCycle.LIVE_STATUS != _connectionLifeCycle.Status)
                {
                    _serverConnection = null;
                    return;
                }
                _serverConnection = serverConnection;
                foreach (var value in _windows)
                {
                    value.Value.SendRequestNow();
                }
            }
        }
        /// <summary>
        /// Call this when _mutex is held and _serverConnection is not null.
        /// </summary>
        private void OpenChannel()
        {
            if (_channelIsOpen)
                return;
            _channelIsOpen = true;
            // Because SendRequestNow calls this first, the listen command always precedes the
            // first start request on a connection.
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(new object[] { "command", "top_list_listen" }), Response, true);
        }

        private void Response(byte[] body, object unused)
        {
            var xmlRoot = XmlHelper.Get(body);
            if (xmlRoot == null)
                return;
            // Each child of the root's first node is one message for one window.
            foreach (XmlNode message in XmlHelper.Enum(XmlHelper.Node(xmlRoot, 0)))
            {
                TopListImpl window = null;
                // Only the lookup is locked; the window processes its message without holding
                // _mutex.
                lock (_mutex)
                {
                    string cookie = XmlHelper.Property(message, "WINDOW", "");
                    if (_windows.ContainsKey(cookie))
                        window = _windows[cookie];
                }
                if (window == null)
                    _deletedWindowDataCount++;
                else
                    window.ProcessServerMessage(message);
            }
        }

        private class TopListImpl : TopList
        {
            private static long _lastId = 0;
            private readonly string _id;
            private readonly bool _saveToMru;
            private TopListManager _manager;
            private string _request;
            public TopListInfo TopListInfo { get; private set; }
            public TopListImpl(string request, bool saveToMru, TopListManager manager)
            {
                _saveToMru = saveToMru;
                // Locking on the type makes the shared counter increment atomic, giving ids TL1,
                // TL2 and so on.
                lock (typeof(TopListImpl))
                {
                    ++_lastId;
                    _id = "TL" + _lastId;
                }
                _request = request;
                _manager = manager;
            }
            /// <summary>
            /// Callers hold _manager._mutex and have checked _serverConnection is not null, as
            /// OpenChannel requires.
            /// </summary>
            public void SendRequestNow()
            {
                var arguments = new List<object>();
                arguments.Add("command");
                arguments.Add("top_list_start");
                arguments.Add("window_id");
                arguments.Add(_id);
                arguments.Add("long_form");
                arguments.Add(_request);
                arguments.Add("non_filter_columns");
                arguments.Add(1);
                arguments.Add("save_to_mru");
                arguments.Add(_saveToMru ? "1" : "0");
                _manager.OpenChannel();
                _manager._serverConnection.SendMessage(TalkWithServer.CreateMessage(arguments.ToArray()));
            }
            private bool _started;
            /// <summary>
            /// Without a connection the request waits until OnConnection resends all windows;
            /// calling Start twice throws from Dictionary.Add.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    _started = true;
                    _manager._windows.Add(_id, this);
                    if (_manager._serverConnection != null)
                    {
                        SendRequestNow();
                    }
                }
            }
            /// <summary>
            /// Only a window still registered sends top_list_stop, so one already removed by a DONE
            /// message sends nothing.
            /// </summary>
            public void Stop()
            {
                lock (_manager._mutex)
                {
                    _started = true;
                    if (_manager._windows.ContainsKey(_id))
                    {
                        _manager._windows.Remove(_id);
                        var serverConnection = _manager._serverConnection;
                        if (serverConnection != null)
                        {
                            serverConnection.SendMessage(TalkWithServer.CreateMessage(new object[] { "command", "top_list_stop", "window_id", _id }));
                        }
                    }
                }
            }
            public void ProcessServerMessage(XmlNode message)
            {
                // Any other TYPE value is ignored.
                switch (XmlHelper.Property(message, "TYPE", ""))
                {
                    case "data":
                        ProcessData(message);
                        break;
                    case "info":
                        ProcessInfo(message);
                        break;
                }
            }

            /// <summary>
            /// Each attribute becomes one entry keyed by its local name; a repeated name overwrites
            /// the earlier value.
            /// </summary>
            private static RowData DecodeRow(XmlNode asXml)
            {
                var rowData = new RowData();
                foreach (System.Xml.XmlAttribute attribute in asXml.Attributes)
                {
                    rowData.Data[attribute.LocalName] = attribute.Value;
                }
                return rowData;
            }
            private static List<RowData> DecodeRows(XmlNode asXml)
            {
                var answer = new List<RowData>();
                foreach (XmlNode rowXml in XmlHelper.Enum(asXml))
                {
                    answer.Add(DecodeRow(rowXml));
                }
                return answer;
            }
            private void ProcessData(XmlNode message)
            {
                // Passing null builds a TopListInfo and raises TopListStatus before the first rows
                // are delivered.
                if (this.TopListInfo == null)
                {
                    ProcessInfo(null);
                }
                // DONE=1 unregisters the window, so later messages for it are only counted; the
                // rows in this message are still delivered.
                if (XmlHelper.Property(message, "DONE", "") == "1")
                {
                    lock (_manager._mutex)
                    {
                        _manager._windows.Remove(_id);
                    }
                }
                var dataToSend = this.TopListData;
                if (dataToSend != null)
                {
                    try
                    {
                        // Parsing the times inside the try means a malformed time is swallowed
                        // along with listener errors.
                        System.DateTime? start = MiscSupport.ServerFormats.DecodeServerTime(XmlHelper.Property(message, "START_TIME", ""));
                        System.DateTime? end = MiscSupport.ServerFormats.DecodeServerTime(XmlHelper.Property(message, "END_TIME", ""));
                        var data = DecodeRows(message);
                        dataToSend(data, start, end, this);
                    }
                    catch (System.Exception exception)
                    {
                        string _ = exception.StackTrace;
                    } //All of this is inside an event handler in the client code.  Ignore any problems we cause.
                }
            }

            /// <summary>
            /// Rebuilds the info from scratch on each call; message is null when called from
            /// ProcessData.
            /// </summary>
            private void ProcessInfo(XmlNode message)
            {
                string cookie = XmlHelper.Property(XmlHelper.Node(message, "CLIENT_COOKIE"), "VALUE", "");
                // Keeps the server's SHORT_FORM, so a reconnect resends that as long_form instead
                // of the original request.
                _request = XmlHelper.Property(message, "SHORT_FORM", _request);
                var info = new TopListInfo();
                info.Config = _request;
                info.WindowName = XmlHelper.Property(message, "WINDOW_NAME", "");
                // ServerSort stays null when the message has no SORT_BY node.
                if (XmlHelper.Node(message, "SORT_BY") != null)
                {
                    info.ServerSort = XmlHelper.Property(XmlHelper.Node(message, "SORT_BY"), "FIELD", "");
                }
                var columns = new List<ColumnInfo>();
                foreach (var column in XmlHelper.Enum(XmlHelper.Node(message, "COLUMNS")))
                {
                    columns.Add(new ColumnInfo(column, "TOP_LIST_WINDOW"));
                }
                info.Columns = columns.AsReadOnly();
                this.TopListInfo = info;
                var topListStatus = this.TopListStatus;
                if (topListStatus != null)
                    topListStatus(this);
            }
            public event TopListData TopListData;
            public event TopListStatus TopListStatus;
        }
    }
    /// <summary>
    /// Plain holder of a window's settings as last reported by the server.
    /// </summary>
    public class TopListInfo
    {
        public string Config;
        public string WindowName;
        public string ServerSort;
        public IList<ColumnInfo> Columns;
        /// <summary>
        /// Compares with ColumnInfo.Equal against the stored list.
        /// </summary>
        public bool SameColumns(IList<ColumnInfo> columns)
        {
            return ColumnInfo.Equal(columns, Columns);
        }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append("TopListInfo(Config=\"");
            builder.Append(Config);
            builder.Append("\", WindowName=\"");
            builder.Append(WindowName);
            builder.Append('"');
            foreach (ColumnInfo column in Columns)
            {
                builder.Append(", ");
                column.DebugString(builder);
            }
            builder.Append(')');
            return builder.ToString();
        }
    }
}
