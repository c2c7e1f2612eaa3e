/*
 * Keeps the client's view of symbol lists held on the server and turns edits to them into batched
 * update_list commands. Each list gathers its edits into a held delta and keeps at most one delta
 * in flight. A good reply clears the in-flight delta and sends anything held in the meantime. A
 * failed reply merges the delta back and stops all sending until the next timer tick. Lists with
 * something to send wait in a shared set that CheckForWork drains, but only once a connection
 * exists and no delete_all_lists request is pending. Every list locks the manager's mutex, and
 * list callbacks run after that lock is released.
 */
using System;
using System.Collections;
using System.Xml;

using System.Collections.Generic;

using System.Text;

using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class ListManager
    {
        /// <summary>
        /// Says how a pending change treats the symbols the server already has: Keep applies adds
        /// and deletes to them, DeleteSymbols clears them before adding, and DeleteList removes the
        /// whole list.
        /// </summary>
        enum OldDisposition
        {
            Keep,
            DeleteSymbols,
            DeleteList
        };

        /// <summary>
        /// Client handle for one server list; edits are queued and sent later, so returning from a
        /// call does not mean the server has applied it.
        /// </summary>
        public interface List
        {
            void AddSymbol(string symbol);
            void DeleteSymbol(string symbol);

            void SetAllSymbols(HashSet<string> symbols);

            void DeleteList();

            int Id { get; }

            string Name { get; set; }

            void RequestFromServer(OnListReturned onListReturned);
        };

        /// <summary>
        /// Receives the list and its symbols, trimmed and upper-cased, when a requested copy comes
        /// back.
        /// </summary>
        public delegate void OnListReturned(List list, HashSet<string> Symbols);
        public delegate void ListOfListsCallback(List<List> lists);
        
        /// <summary>
        /// Set by DeleteAll and by a failed delete_all_lists reply; CheckForWorkImpl sends the
        /// request ahead of any list update.
        /// </summary>
        bool _needToSendDeleteAll;
        /// <summary>
        /// True while a delete_all_lists request waits for its answer; no other list traffic goes
        /// out until then.
        /// </summary>
        bool _sentDeleteAll;
        /// <summary>
        /// Set by any failed reply to stop all sending; only OnTimer clears it, so retries wait for
        /// the next tick.
        /// </summary>
        bool _recentError = false;
        /// <summary>
        /// Guards CheckForWork against running inside itself on the same thread, which the
        /// reentrant lock would otherwise allow.
        /// </summary>
        bool _checkForWorkInProgress;

        ConnectionLifeCycle _connectionLifeCycle;
        ISendManager _sendManager;
        /// <summary>
        /// Null until the first OnConnection event; list updates and delete_all_lists go through
        /// it, while the list-of-lists query uses the send manager.
        /// </summary>
        TalkWithServer _serverConnection;

        /// <summary>
        /// One lock shared by the manager and every list it creates, so the manager flags and each
        /// list's held and sent state change together.
        /// </summary>
        object _mutex = new object();

        // stores what would change if the server was able to respond immediately
        // the request might be sent, the server may be processing the request
        // or the server might not have received the request yet
        Dictionary<int /*id*/, ListInternals> _lists = new Dictionary<int, ListInternals>();

        /// <summary>
        /// Lists that have held edits and nothing in flight; because it is a set, a list queued
        /// twice is still sent once.
        /// </summary>
        HashSet<ListInternals> _needsAttention = new HashSet<ListInternals>();  // 6/9/2006

        internal ListManager(ConnectionLifeCycle connectionLifeCycle, ISendManager sendManager)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _sendManager = sendManager;

            // The timer clears the error flag and retries, and the connection event supplies the
            // channel used for sending.
            _connectionLifeCycle.OnTimer += OnTimer;
            _connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
        }

        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle source, TalkWithServer serverConnection)
        {
            // Replaced on each new connection; held edits keep waiting and go out on whichever
            // connection is current when CheckForWork runs.
            _serverConnection = serverConnection;
        }

        /// <summary>
        /// Returns the existing object for an id, or creates and stores an empty one, so every
        /// caller, list-of-lists replies included, shares one object per id.
        /// </summary>
        public List Find(int id)
        {
            lock (_mutex)
            {
                if (_lists.ContainsKey(id))
                    return _lists[id];
                ListInternals ret = new ListInternals(id, this, _mutex);
                _lists[id] = ret;
                return ret;
            }
        }


        void NeedsAttention(ListInternals listInternals)    // 6/9/2007
        {
            lock (_mutex)
            {
                _needsAttention.Add(listInternals); // no duplicates...
            }
            CheckForWork(); // need to put this outside of the lock to avoid a potential deadlock
        }


        void SendDeleteAllNow()
        {
            // The flags change before sending, so CheckForWorkImpl issues no list updates until
            // DeleteAllResponse clears _sentDeleteAll.
            _needToSendDeleteAll = false;
            _sentDeleteAll = true;
            _serverConnection.SendMessage(
                TalkWithServer.CreateMessage(new object[] { "command", "delete_all_lists" }),
                DeleteAllResponse);
        }

        /// <summary>
        /// This will delete all known lists.  No more lists.
        /// </summary>
        public void DeleteAll()
        {
            lock (_mutex)
            {
                // Each list with held or in-flight edits gets a whole-list delete in place of its
                // held edits.
                foreach (var kvp in _lists)
                {
                    var list = kvp.Value;
                    list.DeleteAll();
                }
                // The server request is only flagged here; CheckForWork sends it before any queued
                // list update.
                _needToSendDeleteAll = true;
            }
            CheckForWork();
        }

        void DeleteAllResponse(byte[] body, object unused)
        {
            lock (_mutex)
            {
                _sentDeleteAll = false;
                var xmlDocument = XmlHelper.Get(body);
                // A null document counts as failure: sending pauses until the timer and
                // delete_all_lists is flagged to be sent again.
                if (null == xmlDocument)
                {
                    _recentError = true;
                    _needToSendDeleteAll = true;
                }
            }
            CheckForWork();
        }

        public void GetListOfLists(ListOfListsCallback callback)
        {
            // The helper sends its request from its constructor and resends from its reply handler
            // until a reply parses.
            new ListOfListsHelper(callback, this);
        }

        class ListOfListsHelper
        {
            readonly ListOfListsCallback _callback;
            readonly ListManager _listManager;

            public ListOfListsHelper(ListOfListsCallback callback, ListManager listManager)
            {
                _callback = callback;
                _listManager = listManager;
                SendRequest();
            }

            /// <summary>
            /// Success is marked before the callback runs. An exception thrown by the callback is
            /// therefore swallowed without a resend, while a null document or a parse error resends
            /// the request.
            /// </summary>
            void Response(byte[] body, object unused)
            {
                var anythingGood = false;
                try
                {
                    var xmlDocument = XmlHelper.Get(body);
                    if (null != xmlDocument)
                    {
                        var ret = new List<List>();
                        // Reads the LISTS child of the root element; each child gives an ID, or -1
                        // when it is missing, and a NAME that overwrites the shared list object's
                        // name.
                        foreach (
                            XmlNode xmlNode in
                                XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "LISTS")))
                        {
                            var list = _listManager.Find(XmlHelper.Property(xmlNode, "ID", -1));
                            list.Name = XmlHelper.Property(xmlNode, "NAME", "");
                            ret.Add(list);
                        }
                        anythingGood = true;
                        _callback(ret);
                    }
                }
                catch
                {
                }
                if (!anythingGood)
                    SendRequest();
            }

            void SendRequest()
            {
                _listManager._sendManager.SendMessage(
                    REQUEST,
                    Response);
            }

            /// <summary>
            /// Built once and reused for every request, with allow_negative_list_ids set on each
            /// query.
            /// </summary>
            private static readonly Dictionary<string, byte[]> REQUEST
                = TalkWithServer.CreateMessage(new object[]{ "command", "get_list_of_lists", "allow_negative_list_ids", true });
        }

        /// <summary>
        /// The only place the error flag is cleared, so after any failure sending resumes at the
        /// next tick.
        /// </summary>
        void OnTimer(ConnectionLifeCycle sender)
        {
            _recentError = false;
            CheckForWork();
        }

        /// <summary>
        /// Tracks one list's unsent edits in _heldRequests and the edits that wait for a reply in
        /// _sentRequests.
        /// </summary>
        class ListInternals : List
        {
            readonly int _id;
            string _name;

            /// <summary>
            /// Callbacks waiting for the list contents; several RequestFromServer calls made before
            /// the reply are combined into one delegate, which is cleared when the reply is
            /// handled.
            /// </summary>
            OnListReturned _onListReturned;  // for this particular list...

            readonly ListManager _listManager;

            /// <summary>
            /// The manager's mutex, handed in by Find.
            /// </summary>
            readonly object _mutex;

            /// <summary>
            /// Net effect of a run of edits on one list, reduced so that the later of two opposite
            /// edits to the same symbol wins.
            /// </summary>
            class ListDelta
            {
                OldDisposition _oldDisposition = OldDisposition.Keep;

                HashSet<string> _toAdd = new HashSet<string>();

                readonly HashSet<string> _toDelete = new HashSet<string>();

                bool _listRequested;

                public void AddSymbol(string symbol)
                {
                    _toAdd.Add(symbol);
                    // Adding cancels any pending delete of the same symbol, so a delete of X
                    // followed by an add of X leaves only the add.
                    _toDelete.Remove(symbol);

                    // basically same logic a DeleteSymbol(), but backwards
                    if (_oldDisposition == OldDisposition.DeleteList)
                        _oldDisposition = OldDisposition.DeleteSymbols;
                    //	now we set up to delete [the previous symbols plus the new symbol]
                    //	if that was the only symbol, it's really just the same as an add on an empty list
                    //	(which is usually the intended result)
                }
                public void DeleteSymbol(string symbol)
                {
                    _toAdd.Remove(symbol);
                    // With Keep, the delete must be sent explicitly. Otherwise the old symbols are
                    // already being cleared, so only the pending add is dropped, and a whole-list
                    // delete becomes a symbol clear.
                    if (_oldDisposition == OldDisposition.Keep)
                        _toDelete.Add(symbol);
                    else
                        _oldDisposition = OldDisposition.DeleteSymbols;
                }
                public void SetAllSymbols(HashSet<string> symbols)
                {
                    // Clears the server's symbols and sends exactly this set; the set is copied,
                    // so later changes to the caller's set do not leak in.
                    _oldDisposition = OldDisposition.DeleteSymbols;
                    _toDelete.Clear();
                    _toAdd = new HashSet<string>(symbols);
                }
                public void DeleteList()
                {
                    // Earlier adds and deletes no longer matter once the list itself is removed.
                    _oldDisposition = OldDisposition.DeleteList;
                    _toDelete.Clear();
                    _toAdd.Clear();
                }
                public void RequestFromServer()
                {
                    // Only a flag; the request_list field goes out with the next update_list.
                    _listRequested = true;
                }

                public OldDisposition OldDisposition
                {
                    get { return _oldDisposition; }
                }

                public bool ListRequested
                {
                    get { return _listRequested; }
                }

                public HashSet<string> ToAdd
                {
                    get { return _toAdd; }
                }

                public HashSet<string> ToDelete
                {
                    get { return _toDelete; }
                }

                /// <summary>
                /// Merges two deltas for the same list by mutating and returning one of them; if
                /// either side is null, the other is returned unchanged.
                /// </summary>
                public static ListDelta Join(ListDelta moreRecent, ListDelta lessRecent)
                {
                    if (moreRecent == null)
                        return lessRecent;
                    if (lessRecent == null)
                        return moreRecent;
                    if (moreRecent._oldDisposition == OldDisposition.Keep)
                    {   // no DELETE_ALL
                        if (moreRecent._listRequested)  // 5/25/2007
                            lessRecent._listRequested = true;
                        // Replays the newer adds and deletes onto the older delta. An older add of
                        // A plus a newer add of B and delete of A gives an add of B and a delete
                        // of A.
                        foreach (var toAdd in moreRecent._toAdd)
                            lessRecent.AddSymbol(toAdd);
                        foreach (var toDelete in moreRecent._toDelete)
                            lessRecent.DeleteSymbol(toDelete);
                        return lessRecent;
                    }

                    // recentMove.motionState is DELETE_ALL
                    // then we should ignore anything in olderMove
                    if (lessRecent._listRequested)  // 5/25/2007
                        moreRecent._listRequested = true;
                    // A newer clear or list delete makes the older edits irrelevant, but a list
                    // request from the older delta is kept so its callback still gets an answer.
                    return moreRecent;
                }
            };

            /// <summary>
            /// Edits not yet sent; null when there are none.
            /// </summary>
            ListDelta _heldRequests;

            /// <summary>
            /// The delta in the outstanding update_list request; null when nothing is in flight,
            /// which is the only time held edits are queued.
            /// </summary>
            ListDelta _sentRequests;

            /// <summary>
            /// Queues the list only when it has held edits and no request in flight, then lets the
            /// manager send whatever is queued.
            /// </summary>
            public void SendRequestIfReady()
            {
                lock (_mutex)
                {
                    if (_heldRequests != null && null == _sentRequests)
                    {
                        _listManager.NeedsAttention(this);
                    }

                    _listManager.CheckForWork();
                }
            }

            public void SendRequestNow()
            {
                lock (_mutex)
                {
                    // Builds name and value pairs: id and name first, then either delete_list
                    // alone or any of delete_all, add, delete and request_list, and last the
                    // update_list command.
                    var cmd = new ArrayList();
                    cmd.Add("id");
                    cmd.Add(_id);

                    cmd.Add("name");
                    cmd.Add(_name);

                    // _heldRequests is expected to be non-null here, since lists enter the queue
                    // only with held edits.
                    if (_heldRequests.OldDisposition == OldDisposition.DeleteList)
                    {
                        cmd.Add("delete_list");
                        cmd.Add("1");
                    }
                    else
                    {
                        if (_heldRequests.OldDisposition == OldDisposition.DeleteSymbols)
                        {
                            cmd.Add("delete_all");
                            cmd.Add("1");
                        }

                        if (_heldRequests.ToAdd.Count > 0)
                        {
                            cmd.Add("add");
                            cmd.Add(Join(_heldRequests.ToAdd));
                        }
                        if (_heldRequests.ToDelete.Count > 0)
                        {
                            cmd.Add("delete");
                            cmd.Add(Join(_heldRequests.ToDelete));
                        }
                        if (_heldRequests.ListRequested)
                        {
                            cmd.Add("request_list");
                            cmd.Add("1");
                        }
                    }
                    cmd.Add("command");
                    cmd.Add("update_list");

                    // The held delta becomes the in-flight one, so edits made before the reply
                    // start a fresh held delta.
                    _sentRequests = _heldRequests;
                    _heldRequests = null;
                    _listManager._serverConnection.SendMessage(
                        TalkWithServer.CreateMessage(cmd.ToArray()),
                        Response);
                }
            }

            static string JoinAll(HashSet<string> items)
            {
                var ret = new StringBuilder();
                foreach (var item in items)
                {
                    ret.Append(item);
                    ret.Append('\n');
                }
                return ret.ToString();
            }

            /// <param name="items">This is the items I want in the list.
            /// A \n is placed after each item.
            /// </param>
            /// <returns> A string that is 200,000 characters or less.  If the joined items are longer,
            /// the string is cut off at that length, so the last item may be incomplete. </returns>
            static string Join(HashSet<string> items)
            {
                var ret = JoinAll(items);
                // Example: 25,000 symbols of seven characters take 200,000 characters with their
                // newlines and pass whole; one more symbol makes the text longer, so it is cut at
                // 200,000.
                const int length = 200000;
                if (ret.Length > length)
                {
                    ret = ret.Substring(0, length);
                }
                return ret;
            }

            void Response(byte[] body, object unused)
            {
                OnListReturned onReturned = null;
                HashSet<string> symbols = null;
                lock (_mutex)
                {
                    // A null document counts as failure: the in-flight delta is merged under the
                    // newer held one, and everything waits for the timer to clear the error.
                    var xmlDocument = XmlHelper.Get(body);
                    if (null == xmlDocument)
                    {
                        _listManager._recentError = true;
                        _heldRequests = ListDelta.Join(_heldRequests, _sentRequests);
                        _sentRequests = null;
                    }
                    else
                    {
                        // Symbols are parsed only when this request carried request_list and a
                        // callback is waiting; each child's NAME is trimmed and upper-cased, and
                        // blank names are skipped.
                        if (_onListReturned != null && _sentRequests.ListRequested)
                        {
                            onReturned = _onListReturned;
                            _onListReturned = null;
                            symbols = new HashSet<string>();
                            XmlNode symbolsList = XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "SYMBOLS");
                            if (null != symbolsList)
                            {
                                symbolsList = symbolsList.FirstChild;
                                for (; null != symbolsList; symbolsList = symbolsList.NextSibling)
                                {
                                    var sym = XmlHelper.Property(symbolsList, "NAME", "").Trim().ToUpper();
                                    if (sym != "")
                                        symbols.Add(sym);
                                }
                            }
                        }
                        // Clearing the in-flight delta lets SendRequestIfReady send the edits that
                        // were held in the meantime.
                        _sentRequests = null;
                    }
                }
                // Runs after the lock is released, and the callback runs after that, so a callback
                // that edits the list queues a new request in the normal way.
                SendRequestIfReady();
                if (null != onReturned)
                    onReturned(this, symbols);
            }


            /// <summary>
            /// This will delete all symbols in the list.  It might not delete the list object.
            /// </summary>
            public void DeleteAll()
            {
                lock (_mutex)
                {
                    // Only a list with held or in-flight edits gets a whole-list delete recorded;
                    // nothing is queued for sending here, so the delete goes out when this list is
                    // next triggered.
                    if ((_heldRequests != null) || (_sentRequests != null))
                    {
                        if (_heldRequests == null)
                            _heldRequests = new ListDelta();
                        _heldRequests.DeleteList();
                    }
                }
            }

            public ListInternals(int id, ListManager listManager, object mutex)
            {
                _id = id;
                _listManager = listManager;
                _mutex = mutex;
            }

            public override string ToString()
            {
                // Gives text such as "List #5:  'Watch'".
                return "List #" + Id + ":  '" + Name + "'";
            }


            /// <summary>
            /// Each edit method creates the held delta under the lock if needed, then, outside the
            /// lock, asks for a send if nothing is in flight.
            /// </summary>
            public void AddSymbol(string symbol)
            {
                lock (_mutex)
                {
                    if (_heldRequests == null)
                        _heldRequests = new ListDelta();
                    _heldRequests.AddSymbol(symbol);
                }
                SendRequestIfReady();
            }

            public void DeleteSymbol(string symbol)
            {
                lock (_mutex)
                {
                    if (_heldRequests == null)
                        _heldRequests = new ListDelta();
                    _heldRequests.DeleteSymbol(symbol);
                }
                SendRequestIfReady();
            }

            public void SetAllSymbols(HashSet<string> symbols)  // order does NOT matter
            {
                lock (_mutex)
                {
                    if (_heldRequests == null)
                        _heldRequests = new ListDelta();
                    _heldRequests.SetAllSymbols(symbols);
                }
                SendRequestIfReady();
            }

            public void DeleteList()
            {
                lock (_mutex)
                {
                    if (_heldRequests == null)
                        _heldRequests = new ListDelta();
                    _heldRequests.DeleteList();
                }
                SendRequestIfReady();
            }

            public int Id
            {
                get { return _id; }
            }

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public void RequestFromServer(OnListReturned onListReturned)
            {
                lock (_mutex)
                {
                    // A callback added while another is pending joins it; the request_list flag is
                    // already set, so no second request is queued for it.
                    if (_onListReturned != null)
                    {
                        _onListReturned = _onListReturned + onListReturned;
                    }
                    else
                    {
                        _onListReturned = onListReturned;
                        if (_heldRequests == null)
                            _heldRequests = new ListDelta();
                        _heldRequests.RequestFromServer();
                    }
                }
                SendRequestIfReady();
            }
        };

        /// <summary>
        /// Runs under the shared mutex; a nested call on the same thread finds the in-progress flag
        /// and returns at once.
        /// </summary>
        void CheckForWork()
        {
            lock (_mutex)   // be safe...
            {
                if (_checkForWorkInProgress)
                    return;

                _checkForWorkInProgress = true;
                try
                {
                    CheckForWorkImpl();
                }
                finally
                {
                    _checkForWorkInProgress = false;
                }
            }
        }

        void CheckForWorkImpl()
        {
            // Nothing is sent before the first connection exists; the timer sends it then.
            if (_recentError || null == _serverConnection)
                return;

            if (_sentDeleteAll)	// don't send more queries ON THIS CONNECTION until we get an answer on this one...
            {
                return;
            }
            // A flagged delete_all_lists goes out before any list update and ends this pass.
            if (_needToSendDeleteAll)
            {
                SendDeleteAllNow();
                return;
            }
            HashSet<ListInternals> needsAttention = null;

            lock (_mutex)	// be safe!
            {
                // Swaps in a fresh set before sending, so lists queued during the sends wait for
                // the next pass.
                if (_needsAttention.Count > 0)
                {
                    needsAttention = _needsAttention;
                    _needsAttention = new HashSet<ListInternals>();
                }
            }

            if (needsAttention != null)
            {
                // Each SendRequestNow sends one update_list and moves that list's held edits into
                // flight.
                foreach (var listInternals in needsAttention)
                {
                    listInternals.SendRequestNow();
                }
            }
        }
    }
}
