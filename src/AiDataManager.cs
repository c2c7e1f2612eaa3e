/*
 * Keeps one shared manager that hands out AI feed objects, one per window. Each object talks to
 * the server through the first connection's send manager, always with the same command and a
 * different subcommand. A new AiData asks for the segment list at once. SubscribeToUpdates then
 * records it in the manager and starts a listener whose replies are filtered by window id and
 * raised as events, while RequestStrategies asks for a segment's strategies. A reply with a null
 * body makes the same request go out again, and the manager reaches only subscribed windows to
 * replay their last update or raise their reload event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using static CyleNia.ServerConnection.TalkWithServer;

// ReSharper disable once CheckNamespace
namespace CyleNia.ZenbeLio
{
    public class AiDataManager
    {

        private readonly IConnectionMaster _connectionMaster;
        private static AiDataManager _instance;

        /// <summary>
        /// Creates the manager on the first call and returns that same object afterwards; the
        /// constructor is private, so this is the only way to get one.
        /// </summary>
        public static AiDataManager Instance()
        {
            return _instance ?? (_instance = new AiDataManager());
        }

        /// <summary>
        /// Subscribed windows keyed by each AiData's generated id; SubscribeToUpdates adds an entry
        /// and UnsubscribeToUpdates removes it, and only these entries are reached by
        /// ResendLastUpdates and ReloadIfHistorical.
        /// </summary>
        private readonly Dictionary<string, IAiData> _windows = new Dictionary<string, IAiData>();

        private AiDataManager()
        {
            // The connection is read once here, so every AiData handed out by this manager sends
            // through the same connection master.
            _connectionMaster = ConnectionMaster.First;
        }

        /// <summary>
        /// Every call builds a new object with a new id, and its constructor already sends a
        /// segment request; the object is not in _windows until it subscribes.
        /// </summary>
        public IAiData GetAiData(string code)
        {
            return new AiData(_connectionMaster, this);
        }


        public void ResendLastUpdates()
        {
            // Iterates over a copy because a handler reached from here may subscribe or
            // unsubscribe a window, and changing the dictionary inside a direct foreach would
            // throw.
            foreach (var data in _windows.Values.ToList())
            {
                data.ResendLastUpdate();
            }
        }

        /// <summary>
        /// Only raises each subscribed window's AiUpdateIfHistoric event; any reload is up to its
        /// handlers.
        /// </summary>
        public void ReloadIfHistorical()
        {
            foreach (var data in _windows.Values.ToList())
            {
                data.ReloadIfHistorical();
            }
        }

        /// <summary>
        /// Value sent as the command field of every message AiData builds; the subcommand field
        /// then picks segments, listener add or remove, or strategies.
        /// </summary>
        public static string GetFlexCommand()
        {
            return "ai_feed_command";
        }

        /// <summary>
        /// Holds the arguments of the last update a window raised, so ResendLastUpdate can raise
        /// the event again with identical values.
        /// </summary>
        private class AiUpdate
        {
            public string Csv { get; }
            public int Epoch { get; }
            public string Segment { get; }
            public string WindowId { get; }

            public AiUpdate(string csv, int epoch, string segment, string windowId)
            {
                Csv = csv;
                Epoch = epoch;
                Segment = segment;
                WindowId = windowId;
            }
        }

        /// <summary>
        /// One window's link to the AI feed; replies arrive through the callbacks given to
        /// SendMessage, and each request kind keeps its own cancel token so a new request can
        /// replace the pending one.
        /// </summary>
        private class AiData : IAiData
        {
            /// <summary>
            /// Shared by all AiData objects; Interlocked.Increment gives ids AI1, AI2 and so on
            /// without two windows getting the same number.
            /// </summary>
            private static long _lastId;
            private readonly string _id;
            private readonly AiDataManager _manager;
            private readonly IConnectionMaster _connectionMaster;
            private CancelToken _segmentRequestCancelToken;
            private readonly List<AiSegment> _availableSegments = new List<AiSegment>();
            /// <summary>
            /// Set by both SubscribeToUpdates and RequestStrategies and read back when a dropped
            /// connection forces either request to repeat, so a retry uses whichever segment was
            /// set last.
            /// </summary>
            private string _currentSegmentCode = "";
            /// <summary>
            /// Token of the active listener request; null while not subscribed.
            /// </summary>
            private CancelToken _updateMessageId;

            public event AiStrategiesReceivedHandler AiStrategiesReceived;
            public event AiRefreshReceivedHandler AiRefreshReceived;
            public event AiUpdateReceivedHandler AiUpdateReceived;
            public event AiSegmentsReceivedHandler AiSegmentsReceived;
            public event AiUpdateIfHistoricdHandler AiUpdateIfHistoric;

            public string CurrentSegment()
            {
                return _currentSegmentCode;
            }

            /// <summary>
            /// Last update accepted while an AiUpdateReceived handler was attached; null until
            /// then.
            /// </summary>
            private AiUpdate _lastUpdate;
            private CancelToken _strategiesCancelToken;


            public AiData(IConnectionMaster connectionMaster, AiDataManager manager)
            {
                _connectionMaster = connectionMaster;
                _id = "AI" + Interlocked.Increment(ref _lastId);
                _manager = manager;
                // Segments are requested before the caller can attach a handler; a reply that
                // arrives while AiSegmentsReceived has no handler is parsed but raises nothing.
                RequestSegments();
            }

            public void RequestSegments()
            {
                // Withdraws a still-pending segment request before the new one is sent and its
                // token replaced.
                if (_segmentRequestCancelToken != null)
                {
                    _connectionMaster.SendManager.CancelMessage(_segmentRequestCancelToken);
                }

                object[] parameters = {
                    "command", GetFlexCommand(),
                    "subcommand", "ai_get_segments",
                };
                _segmentRequestCancelToken = new CancelToken();
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(parameters);
                _connectionMaster.SendManager.SendMessage(message, SegmentRequestResponse, true, null,
                    _segmentRequestCancelToken);
            }

            private void SegmentRequestResponse(byte[] body, object clientId)
            {
                // A null body is treated as a dropped connection and the request is sent again
                // through RequestSegments.
                if (body == null)
                {
                    // dropped connection... try again when we reconnect
                    RequestSegments();
                    return;
                }
                // ReSharper disable once UnusedVariable
                string text = Encoding.UTF8.GetString(body);
                XmlElement xmlNode = XmlHelper.Node(XmlHelper.Get(body));
                string type = XmlHelper.Property(xmlNode, "type", "");
                // Any other reply type returns early and leaves the previous segment list
                // untouched.
                if (type != "ai_segments")
                {
                    return;
                }
                _availableSegments.Clear();
                int count = XmlHelper.Property(xmlNode, "count", 0);
                // Entries are numbered from 1, so a count of 3 reads NAME1/CODE1 through
                // NAME3/CODE3; a count of 0 or a missing count leaves the list empty.
                for (int i = 1; i <= count; i++)
                {
                    AiSegment data = GetAiSegment(xmlNode, i);
                    if (data != null)
                    {
                        _availableSegments.Add(data);
                    }
                }
                if (AiSegmentsReceived != null)
                {
                    // Handlers receive the _availableSegments list itself, which the next segments
                    // reply clears and refills.
                    AiSegmentsReceived(_availableSegments);
                }
            }

            private AiSegment GetAiSegment(XmlNode node, int i)
            {
                AiSegment aiSegment = null;
                string name = XmlHelper.Property(node, "NAME" + i, "");
                string code = XmlHelper.Property(node, "CODE" + i, "");
                // An entry missing its name or its code yields null and is skipped by the caller,
                // so the list can be shorter than the count.
                if (name != "" && code != "")
                {
                    aiSegment = new AiSegment(name, code);
                }
                return aiSegment;
            }

            public void UnsubscribeToUpdates()
            {
                // The listener request is cancelled before the remove message goes out; that
                // message has no callback, so no reply to it is handled here.
                CancelPreviousListenerCallback();
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                    new object[] { "command", GetFlexCommand(),
                                    "subcommand", "ai_remove_listener",
                                    "window_id", _id });
                _connectionMaster.SendManager.SendMessage(message, null);
                // Removing the id stops the manager from replaying updates or raising reload
                // events for this window; a second call finds no key and removes nothing.
                if (_manager._windows.ContainsKey(_id))
                {
                    _manager._windows.Remove(_id);
                }
            }

            public void SubscribeToUpdates(string segmentCode)
            {
                // Stored before anything is sent, so a null-body retry in AiMessageReceived
                // resubscribes to this segment.
                _currentSegmentCode = segmentCode;
                CancelPreviousListenerCallback();
                // Added only once, so subscribing again to switch segments keeps a single manager
                // entry.
                if (!_manager._windows.ContainsKey(_id))
                {
                    _manager._windows.Add(_id, this);
                }
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                    new object[] { "command", GetFlexCommand(),
                                    "subcommand", "ai_add_listener",
                                    "segment", segmentCode,
                                    "window_id", _id });
                _updateMessageId = new CancelToken();
                // The new token replaces the one cancelled above, and AiMessageReceived gets the
                // listener's replies.
                _connectionMaster.SendManager.SendMessage(message, AiMessageReceived, true, null, _updateMessageId);
            }

            private void AiMessageReceived(byte[] body, object clientId)
            {
                // A null body is treated as a dropped connection; subscribing again with the
                // stored segment also cancels the old token and issues a new one.
                if (body == null)
                {
                    // dropped connection... try again when we reconnect
                    SubscribeToUpdates(_currentSegmentCode);
                    return;
                }
                // ReSharper disable once UnusedVariable
                string text = Encoding.UTF8.GetString(body);
                XmlNode xmlNode = XmlHelper.Node(XmlHelper.Get(body));
                string type = XmlHelper.Property(xmlNode, "type", "");
                int epoch = XmlHelper.Property(xmlNode, "epoch", 0);
                string windowId = XmlHelper.Property(xmlNode, "window_id", "");
                string segmentCode = XmlHelper.Property(xmlNode, "segment", "");
                // Update and status replies are handled alike, refresh raises AiRefreshReceived,
                // and every other type is ignored. A missing epoch reads as 0, and a missing
                // segment or window id reads as empty.
                if (type == "update" || type == "status")
                {
                    string csv = XmlHelper.Text(xmlNode);
                    // An empty window id is accepted as meant for every window; otherwise it must
                    // match this object's id, such as AI3.
                    if (windowId == "" || windowId == _id)
                    {
                        if (AiUpdateReceived != null)
                        {
                            // The update is cached only when a handler is attached, so
                            // ResendLastUpdate never replays an update that arrived while nothing
                            // was listening.
                            _lastUpdate = new AiUpdate(csv, epoch, segmentCode, windowId);
                            AiUpdateReceived(this, csv, epoch, segmentCode, windowId);
                        }
                    }
                }
                else if (type == "refresh")
                {
                    // A refresh carries no data and is raised only when a handler is attached.
                    if (AiRefreshReceived != null)
                    {
                        AiRefreshReceived();
                    }
                }
            }

            /// <summary>
            /// Raises AiUpdateReceived again with the cached values; does nothing before the first
            /// cached update or when no handler is attached.
            /// </summary>
            public void ResendLastUpdate()
            {
                if (_lastUpdate != null)
                {
                    AiUpdateReceived?.Invoke(this, _lastUpdate.Csv, _lastUpdate.Epoch, _lastUpdate.Segment, _lastUpdate.WindowId);
                }
            }

            public void ReloadIfHistorical()
            {
                AiUpdateIfHistoric?.Invoke();
            }

            public void RequestStrategies(string segmentCode)
            {
                // Also overwrites the segment that a listener retry would use.
                _currentSegmentCode = segmentCode;
                // Cancels a pending strategies request through its token directly, then a fresh
                // request is sent with a new token.
                if (_strategiesCancelToken != null)
                {
                    _strategiesCancelToken.Cancel();
                    _strategiesCancelToken = null;
                }
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                    new object[] { "command", GetFlexCommand(),
                                    "subcommand", "ai_get_strategies",
                                    "segment", _currentSegmentCode,
                                    "window_id", _id});
                _strategiesCancelToken = new CancelToken();
                _connectionMaster.SendManager.SendMessage(message, StrategiesReceived, false, null, _strategiesCancelToken);
            }

            private void StrategiesReceived(byte[] body, object clientId)
            {
                // A null body repeats the strategies request for the stored segment.
                if (body == null)
                {
                    // dropped connection... try again when we reconnect
                    RequestStrategies(_currentSegmentCode);
                    return;
                }
                // ReSharper disable once UnusedVariable
                string text = Encoding.UTF8.GetString(body);
                XmlElement xmlNode = XmlHelper.Node(XmlHelper.Get(body));
                string type = XmlHelper.Property(xmlNode, "type", "");
                string content = XmlHelper.Property(xmlNode, "content", "");
                string segmentCode = XmlHelper.Property(xmlNode, "segment", "");
                string windowId = XmlHelper.Property(xmlNode, "window_id", "");
                // Replies of another type are dropped, and so is any reply while nothing handles
                // AiStrategiesReceived; content, segment and window id read as empty when absent.
                if (type != "strategies" || AiStrategiesReceived == null)
                {
                    return;
                }
                // Same window filter as updates: an empty id or this object's id.
                if (windowId == "" || windowId == _id)
                {
                    AiStrategiesReceived(this, content, segmentCode, windowId);
                }
            }

            /// <summary>
            /// Nulling the token after cancelling makes a repeated call do nothing until a new
            /// listener starts.
            /// </summary>
            private void CancelPreviousListenerCallback()
            {
                if (_updateMessageId != null)
                {
                    _connectionMaster.SendManager.CancelMessage(_updateMessageId);
                    _updateMessageId = null;
                }
            }
        }
    }
}
