/*
 * Hands out per-window JournalData objects that use the first server connection to ask for the
 * journal's account names and to subscribe to journal updates for one account and month. One
 * shared manager is created on first use. It owns that connection and a registry of subscribed
 * windows, keyed by a generated window id. Each JournalData tags its requests with its id and
 * drops replies whose type or window id do not match. It resends a request when a reply body is
 * null and raises events to its owner. Subscribing replaces any earlier listener of the same
 * object, and unsubscribing tells the server and removes the registry entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Provide a way to create many instances of the JournalData. 
    /// Each form that needs data from JournalData should request its own instance from JournalDataManager.
    /// </summary>
    public class JournalDataManager
    {
        /// <summary>
        /// Taken from ConnectionMaster.First when the shared manager is built; every JournalData it
        /// creates sends through this connection.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;
        private static JournalDataManager _instance;

        /// <summary>
        /// Creates the manager on the first call and returns that same object on every later call.
        /// </summary>
        public static JournalDataManager Instance()
        {
            return _instance ?? (_instance = new JournalDataManager());
        }

        // As the data flood in, we need to know where to put it.  This holds all the current forms.
        readonly Dictionary<string, IJournalData> _windows = new Dictionary<string, IJournalData>();

        private JournalDataManager()
        {
            _connectionMaster = ConnectionMaster.First;
        }

        /// <summary>
        /// Each call builds a new JournalData whose constructor already sends the account request,
        /// so the first JournalAccountsReceived event can follow without any further call.
        /// </summary>
        public IJournalData GetJournalData(string code)
        {
            return new JournalData(_connectionMaster, this);
        }

        /// <summary>
        /// One per window: its id tags every request and filters every reply, and its two events
        /// deliver the account list and the journal updates.
        /// </summary>
        class JournalData : IJournalData
        {
            public event JournalUpdateReceivedHandler JournalUpdateReceived;
            public event JournalAccountsReceivedHandler JournalAccountsReceived;

            /// <summary>
            /// Shared by all JournalData objects and incremented atomically, so ids stay unique
            /// across instances and threads.
            /// </summary>
            private static long _lastId;

            /// <summary>
            /// Takes the form "JO1", "JO2" and so on; it is sent as window_id and compared with the
            /// window_id of each reply.
            /// </summary>
            private readonly string _id;
            private readonly JournalDataManager _manager;
            private readonly IConnectionMaster _connectionMaster;
            private readonly List<string> _availableAccounts = new List<string>();

            /// <summary>
            /// Remembered by SubscribeToUpdates so that a failed reply can resubscribe with the
            /// same account and month.
            /// </summary>
            private string _currentAccountCode = "";
            private DateTime _currentMonth = DateTime.Now;

            /// <summary>
            /// Lets RequestAccounts cancel a still-pending account request before it sends a new
            /// one.
            /// </summary>
            private TalkWithServer.CancelToken _accountRequestCancelToken;
            /// <summary>
            /// Token of the current journal listener; it is null when no listener is active.
            /// </summary>
            private TalkWithServer.CancelToken _updateMessageId;


            public JournalData(IConnectionMaster connectionMaster, JournalDataManager manager)
            {
                _connectionMaster = connectionMaster;
                // The first instance gets "JO1", since the shared counter starts at zero.
                _id = "JO" + Interlocked.Increment(ref _lastId);
                _manager = manager;

                RequestAccounts();
            }

            public void RequestAccounts()
            {
                // Cancelling first means only the newest account request can call back, so
                // repeated calls do not produce several account events.
                if (_accountRequestCancelToken != null)
                {
                    _connectionMaster.SendManager.CancelMessage(_accountRequestCancelToken);
                }

                var query = new object[]
                {
                    "command", GetFlexCommand(), 
                    "subcommand", "journal_get_accounts", 
                    "window_id", _id
                };
                _accountRequestCancelToken = new TalkWithServer.CancelToken();       
                var msg = TalkWithServer.CreateMessage(query);
                // The reply goes to AccountRequestResponse; the token stored above lets a later
                // call cancel this request.
                _connectionMaster.SendManager.SendMessage(msg, AccountRequestResponse, false, null, _accountRequestCancelToken);
            }
            
            private void AccountRequestResponse(byte[] body, object clientId)
            {
                // A null body counts as a failed request, and the same request is sent again with
                // no limit on retries.
                if (body == null)
                {
                    RequestAccounts();
                    return;
                }
                
                var data = XmlHelper.Node(XmlHelper.Get(body), 0);
                var type = XmlHelper.Property(data, "type", "");
                var windowId = XmlHelper.Property(data, "window_id", "");

                if (type != "journal_accounts")
                {
                    return;
                }
                
                // An empty window id is accepted as meant for every window; only a different,
                // non-empty id is ignored.
                if (windowId != "" && windowId != _id)
                {
                    return;
                }

                // The account list is rebuilt only for a reply meant for this window.
                _availableAccounts.Clear();
                // Accounts arrive as the properties name1 to nameN. With count 3 and name2 empty,
                // only name1 and name3 are kept, and a missing count gives 0 and an empty list.
                var count = XmlHelper.Property(data, "count", 0);

                for (var i = 1; i <= count; i++)
                {
                    var accountCode = GetJournalAccount(data, i);
                    if (accountCode != "")
                    {
                        _availableAccounts.Add(accountCode);
                    }
                }

                // Handlers receive this object's own list, which the next matching reply clears
                // and refills.
                JournalAccountsReceived?.Invoke(_availableAccounts, windowId);
            }

            private string GetJournalAccount(XmlNode node, int i)
            {
                return XmlHelper.Property(node, "name" + i, "");
            }

            public void UnsubscribeToUpdates()
            {
                // Stops this object's listener callback before telling the server, so no updates
                // arrive after the call.
                CancelPreviousListenerCallback();

                var query = TalkWithServer.CreateMessage(new object[]
                {
                    "command", GetFlexCommand(),
                    "subcommand", "journal_remove_listener",
                    "window_id", _id
                });
                // Sent without a callback, so the server's answer is not checked.
                _connectionMaster.SendManager.SendMessage(query, null);

                //Once the subscription is removed, we remove it from the windows, so it does not receive any other updates.
                //If we need to re-add the subscription, we'll create a new data manager. 
                if (_manager._windows != null && _manager._windows.ContainsKey(_id))
                {
                    _manager._windows.Remove(_id);
                }
            }

            public void SubscribeToUpdates(string accountCode, DateTime month)
            {
                // Stored before sending so JournalMessageReceived can repeat this exact
                // subscription if a reply fails.
                _currentAccountCode = accountCode; 
                _currentMonth = month;

                var year = month.Year;
                // The server gets the calendar year and the month number from 1 to 12, not a
                // formatted date.
                var monthNum = month.Month;
                
                // Only one listener per object: the previous subscription's callback is cancelled
                // before the new request goes out.
                CancelPreviousListenerCallback();
                
                //Register the window with the data manager
                //Once the window is registered, it will receive the journal data
                if (!_manager._windows.ContainsKey(_id))
                {
                    // Registration happens once per id, even when the object subscribes again for
                    // another account or month.
                    _manager._windows.Add(_id, this);
                }

                var message = TalkWithServer.CreateMessage(new object[] 
                { 
                    "command", GetFlexCommand(), 
                    "subcommand", "journal_add_listener",
                    "account", accountCode,
                    "year", year,
                    "month", monthNum,
                    "window_id", _id
                });

                _updateMessageId = new TalkWithServer.CancelToken();
                // The callback is JournalMessageReceived, and the token is kept so that the next
                // subscribe or an unsubscribe can cancel it.
                _connectionMaster.SendManager.SendMessage(message, JournalMessageReceived, true, null, _updateMessageId);
            }

            private void JournalMessageReceived(byte[] body, object clientId)
            {
                // A null body resends the last subscription, which cancels the current listener
                // token before it replaces it.
                if (body == null)
                {
                    //if body is empty, that's a bad answer. 
                     SubscribeToUpdates(_currentAccountCode, _currentMonth);
                    return;
                }

                var data = XmlHelper.Node(XmlHelper.Get(body), 0);
                var type = XmlHelper.Property(data, "type", "");
                // Missing epoch or account properties default to 0 and an empty string.
                var epoch = XmlHelper.Property(data, "epoch", 0);
                var windowId = XmlHelper.Property(data, "window_id", "");
                var accountCode = XmlHelper.Property(data, "account", "");

                // Only these four reply types reach the event; any other type is dropped.
                if (type != "update" && type != "status" && type != "intraday" && type != "monthly_stats")
                {
                    return;
                }

                if (windowId != "" && windowId != _id)
                {
                    return;
                }
                
                // The event passes the reply node itself, so handlers read the fields for each
                // type from it.
                JournalUpdateReceived?.Invoke(this, data, epoch, accountCode, windowId, type);
            }

            private void CancelPreviousListenerCallback()
            {
                if (_updateMessageId != null)
                {
                    _connectionMaster.SendManager.CancelMessage(_updateMessageId);
                    // Cleared so that a second cancel, such as an unsubscribe after the listener
                    // was already replaced, does nothing.
                    _updateMessageId = null;
                }
            }
        }

        /// <summary>
        /// The command value shared by every journal request; each request picks its action through
        /// the subcommand field.
        /// </summary>
        public static string GetFlexCommand()
        {
            return "journal_command";
        }
    }
}
