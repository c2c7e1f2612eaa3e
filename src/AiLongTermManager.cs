/*
 * Hands out listeners for long-term AI updates, one per window, through a shared manager built on
 * the first connection; each listener sends the server command it was given at creation. Nothing
 * is sent until SubscribeToUpdates, which records the window in the manager and registers a
 * listener. Replies are filtered by window id and raised as AiLongTermUpdateReceived, and a
 * null-body reply makes it subscribe again. UnsubscribeToUpdates cancels the listener, tells the
 * server and drops the manager entry.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using static CyleNia.ServerConnection.TalkWithServer;

namespace CyleNia.ZenbeLio
{
    public class AiLongTermManager
    {
        private readonly IConnectionMaster _connectionMaster;
        private static AiLongTermManager _instance;

        public static AiLongTermManager Instance()
        {
            return _instance ?? (_instance = new AiLongTermManager());
        }

        /// <summary>
        /// Subscribed windows keyed by generated id; entries are added on subscribe and removed on
        /// unsubscribe.
        /// </summary>
        private readonly Dictionary<string, IAiLongTermData> _windows = new Dictionary<string, IAiLongTermData>();

        private AiLongTermManager()
        {
            _connectionMaster = ConnectionMaster.First;
        }

        /// <summary>
        /// The serverCommand becomes the command field of the add and remove listener messages for
        /// the returned object.
        /// </summary>
        public IAiLongTermData GetAiLongTermData(string serverCommand)
        {
            return new AiLongTermData(_connectionMaster, this, serverCommand);
        }

        private class AiLongTermData : IAiLongTermData
        {
            /// <summary>
            /// Counter shared by all AiLongTermData objects, giving ids AI1, AI2 and so on.
            /// </summary>
            private static long _lastId;
            private readonly string _id;
            private readonly AiLongTermManager _manager;
            private readonly IConnectionMaster _connectionMaster;
            private CancelToken _updateMessageId;
            private string _serverCommand;

            public event AiLongTermUpdateReceivedHandler AiLongTermUpdateReceived;

            public AiLongTermData(IConnectionMaster connectionMaster, AiLongTermManager manager, string serverCommand)
            {
                _connectionMaster = connectionMaster;
                _id = "AI" + Interlocked.Increment(ref _lastId);
                _manager = manager;
                _serverCommand = serverCommand;
            }

            public void SubscribeToUpdates()
            {
                // Cancelling the previous listener first leaves one token after a repeated
                // subscribe, and the manager entry is added only once.
                CancelPreviousListenerCallback();
                if (!_manager._windows.ContainsKey(_id))
                {
                    _manager._windows.Add(_id, this);
                }
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                    new object[] { "command", _serverCommand,
                                    "subcommand", "ailt_add_listener",
                                    "window_id", _id });
                _updateMessageId = new CancelToken();
                _connectionMaster.SendManager.SendMessage(message, AiLongTermMessageReceived, true, null, _updateMessageId);
            }

            private void CancelPreviousListenerCallback()
            {
                if (_updateMessageId != null)
                {
                    _connectionMaster.SendManager.CancelMessage(_updateMessageId);
                    _updateMessageId = null;
                }
            }

            private void AiLongTermMessageReceived(byte[] body, object clientId)
            {
                // A null body is treated as a dropped connection, and the whole subscription is
                // repeated.
                if (body == null)
                {
                    // dropped connection... try again when we reconnect
                    SubscribeToUpdates();
                    return;
                }
                // ReSharper disable once UnusedVariable
                string text = Encoding.UTF8.GetString(body);
                var xmlNode = XmlHelper.Node(XmlHelper.Get(body));
                string type = XmlHelper.Property(xmlNode, "type", "");
                string windowId = XmlHelper.Property(xmlNode, "window_id", "");
                // Only update and status replies are raised, and only when the window id is empty
                // or matches this object's id; other types are ignored.
                if (type == "update" || type == "status")
                {
                    string csv = XmlHelper.Text(xmlNode);
                    if (windowId == "" || windowId == _id)
                    {
                        if (AiLongTermUpdateReceived != null)
                        {
                            AiLongTermUpdateReceived(this, csv, windowId);
                        }
                    }
                }
            }

            public void UnsubscribeToUpdates()
            {
                // Cancels the listener before sending the remove message, which has no callback,
                // then drops the manager entry if present.
                CancelPreviousListenerCallback();
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                    new object[] { "command", _serverCommand,
                                    "subcommand", "ailt_remove_listener",
                                    "window_id", _id });
                _connectionMaster.SendManager.SendMessage(message, null);
                if (_manager._windows.ContainsKey(_id))
                {
                    _manager._windows.Remove(_id);
                }
            }
        }
    }
}
