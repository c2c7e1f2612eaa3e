    using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Shares live per-symbol subscriptions among many callers. All state changes run on one static
    /// background thread fed by _eventQueue, so the dictionaries here are not locked.
    /// </summary>
    public class StockDataManager
    {
        [ThreadStatic]
        static private bool _correctThread;


        private readonly ISendManager _sendManager;

        /// <summary>
        /// A bracketed name made only of letters, digits and underscores, such as "[Price]", maps
        /// to the wire name "c_Price". Anything else, including "[]" and "[a b]", is hashed.
        /// </summary>
        public static string MakeRowDataKey(string formula)
        {
            if (formula.Length > 2 && formula[0] == '[' && formula[formula.Length - 1] == ']')
            {
                string name = formula.Substring(1, formula.Length - 2);
                bool noGood = false;
                foreach (char c in name)
                {
                    if (!(char.IsLetterOrDigit(c) || ('_' == c)))
                    {
                        noGood = true;
                        break;
                    }
                }
                if (!noGood)
                {
                    return CommonAlertFields.GetFilterWireName(name);
                }
            }

            return MakeHashedRowDataKey(formula);
        }

        private static string MakeHashedRowDataKey(string formula)
        {
            byte[] rawBytes;
            using (var sha1 = SHA1.Create())
            {
                rawBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(formula));
            }
            // WebBase64 is a web friendly version of base64.  Despite the name,
            // it works as both an HTML attribute and as an HTTP parameter.
            // Specifically, it replaces "+" and "/", the two poorly formed
            // character.  It is not required there is no padding, and that is
            // built in.
            string result = Convert.ToBase64String(rawBytes);
            // SHA-1 gives 20 bytes, which is 28 base64 characters ending in one "=". With the
            // padding removed the key is "F_" plus 27 characters.
            result = result.Replace('+', '_').Replace('/', '.').Replace("=", "");
            return "F_" + result;
        }

        /// <summary>
        /// Queues the action to be run on the shared worker thread.
        /// </summary>
        /// <param name="action"></param>
        private static void DoInThread(Action action)
        {
            // The queue is locked because callers on any thread enqueue while the worker dequeues.
            // Set is called after the enqueue so the worker cannot miss the new action.
            lock (_eventQueue)
            {
                _eventQueue.Enqueue(action);
            }
            _eventsAvailable.Set();
        }

        private static void AssertInThread()
        {
        }

        /// <summary>
        /// A function to debug the distribution engine.
        /// </summary>
        /// <param name="symbol"></param>
        /// <param name="encodedValues"></param>
        public void DebugSend(string symbol, string encodedValues)
        {
            RowData rowData = new RowData();
            // Takes a query string, for example "c_Price=10&c_D_Symbol=X", and turns each pair
            // into a row field.
            System.Collections.Specialized.NameValueCollection nvc = System.Web.HttpUtility.ParseQueryString(encodedValues);
            foreach (String key in nvc)
            {
                rowData.Data[key] = nvc[key];
            }
            DebugSend(symbol, rowData);
        }


        public void DebugSend(string symbol, RowData rowData)
        {
            // Fills in the symbol only when the row does not already carry one.
            if (!rowData.Data.ContainsKey(CommonAlertFields.SYMBOL))
            {
                rowData.Data[CommonAlertFields.SYMBOL] = symbol;
            }

            DoInThread(() => DebugSendInThread(symbol, rowData));
        }

        private void DebugSendInThread(string symbol, RowData rowData)
        {
            SymbolRequest symbolRequest;
            _allRequests.TryGetValue(symbol, out symbolRequest);
            if (null != symbolRequest)
            {
                symbolRequest.SendRowData(rowData);
            }
        }

        public class Response
        {
            public RowData RowData;
            public Token Token;
        }

        readonly private Dictionary<string, SymbolRequest> _allRequests = new Dictionary<string, SymbolRequest>();

        /// <summary>
        /// Subscribe for a symbol of a single symbol.
        /// </summary>
        /// <param name="callback"></param>
        /// This callback will be called whenever new data arrives.  Much like the "onTopList"
        /// callbacks.  Also, just like the "onTopList" callbacks, these callbacks will be
        /// dispatched in the main GUI thread.
        /// <param name="clientInfo"></param>
        /// This opaque member will be passed to the callback as Token.ClientInfo.
        /// <param name="symbol"></param>
        /// The symbol to subscribe to.
        /// <param name="formulas"></param>
        /// A list of all of the formula we want to watch on the subscribed symbol.
        /// Note that each invocation of onCallback will only contain one symbol's data.
        /// Note that the first callback (from the initial query) may not contain all of
        /// the symbols.
        /// Note that onCallback will never include data on any formulas you did not ask
        /// for.
        /// Note that if your callback returns anything, that value will be ignored.
        /// <returns></returns>
        /// 
        public Token Subscribe(
            Action<Response> callback,
            object clientInfo,
            String symbol,
            params string[] formulas)
        {
            // Duplicate formulas collapse, so a token counts each formula once in SymbolRequest's
            // reference counts.
            var formulaSet = new HashSet<string>(formulas);
            var result = new TokenImpl(callback, clientInfo, symbol, formulas, formulaSet, this);

            // Returns the token at once. Registration happens later on the worker thread, and a
            // Cancel queued afterwards still runs after it because the queue is first in, first
            // out.
            DoInThread(() =>
            {
                SymbolRequest symbolRequest;
                _allRequests.TryGetValue(symbol, out symbolRequest);
                if (null == symbolRequest)
                {
                    symbolRequest = new SymbolRequest(symbol, this);
                    _allRequests[symbol] = symbolRequest;
                }
                symbolRequest.Add(result);
            });
            return result;
        }

        class TokenImpl : Token
        {
            private readonly object _clientInfo;
            private readonly string _symbol;
            private readonly string[] _formulas;

            public readonly HashSet<string> FormulaSet;

            public override string ToString()
            {
                StringBuilder result = new StringBuilder();
                result.Append("StockDataManager.TokenImpl(").Append(this.Symbol);
                foreach (String formula in _formulas)
                {
                    result.Append(", ").Append(formula);
                }
                result.Append(")");
                return result.ToString();
            }

            public readonly Action<Response> Callback;
            public readonly StockDataManager Owner;
            /// <summary>The subscribing thread's context, taken when Subscribe creates the token.</summary>
            public readonly SynchronizationContext Context = SynchronizationContext.Current;

            /// <summary>
            /// The lookup happens on the worker thread because _allRequests is only touched there.
            /// </summary>
            public void Cancel()
            {
                StockDataManager.DoInThread(() =>
                {
                    SymbolRequest symbolRequest;
                    if (Owner._allRequests.TryGetValue(Symbol, out symbolRequest))
                    {
                        symbolRequest.Cancel(this);
                    }
                });
            }

            public object ClientInfo
            {
                get
                {
                    return _clientInfo;
                }
            }

            public string Symbol
            {
                get
                {
                    return _symbol;
                }
            }

            public string[] Formulas
            {
                get
                {
                    return _formulas;
                }
            }

            public TokenImpl(Action<Response> callback, object clientInfo, string symbol, string[] formulas, HashSet<string> formulaSet, StockDataManager owner)
            {
                Callback = callback;
                this._clientInfo = clientInfo;
                this._symbol = symbol;
                this._formulas = formulas;
                FormulaSet = formulaSet;
                Owner = owner;
            }

        }

        ///<summary>
        /// For each symbol, we can support at most one set of subscriptions at a time.  So we need
        /// someplace to keep track of this list of subscriptions.
        /// </summary>
        ///<remarks>
        /// This class is very clearly and strictly mutable.  Do not create this unless it is going to be
        /// used immediatly.
        /// </remarks>
        private class SymbolRequest : TopListRequest.Listener
        {
            private readonly string _symbol;
            private readonly StockDataManager _owner;
            private TopListRequest.Token _topListToken;

            private HashSet<TokenImpl> _allUserRequests = new HashSet<TokenImpl>();
            private readonly Dictionary<string, int> _referenceCounts = new Dictionary<string, int>();

            private static readonly UniqueFifo<SymbolRequest> _needsAttention = new UniqueFifo<SymbolRequest>();

            public SymbolRequest(string symbol, StockDataManager owner)
            {
                _symbol = symbol;
                _owner = owner;
            }

            /// <summary>
            /// Rebuilds at most one symbol per call. It returns false when nothing is pending so
            /// the main loop can go to sleep.
            /// </summary>
            public static bool OnIdle()
            {
                SymbolRequest symbolRequest = _needsAttention.Get();
                if (null == symbolRequest)
                    return false;
                symbolRequest.UpdateYourself();
                return true;
            }

            /// <summary>
            /// Always cancels the old server request before sending a replacement. With no tokens
            /// left the symbol is removed, and a later Subscribe creates a new SymbolRequest.
            /// </summary>
            private void UpdateYourself()
            {
                AssertInThread();
                if (null != _topListToken)
                {
                    _topListToken.Cancel();
                }
                _topListToken = null;
                if (0 == _allUserRequests.Count)
                {
                    _owner.Remove(this);
                    return;
                }
                TopListRequest request = new TopListRequest();
                request.ExtraColumnFormulas = new Dictionary<string, string>();
                foreach (KeyValuePair<string, int> kvp in _referenceCounts)
                {
                    request.ExtraColumnFormulas[MakeRowDataKey(kvp.Key)] = kvp.Key;
                }
                request.OutsideMarketHours = true;
                request.SingleSymbol = _symbol;
                request.Streaming = true;
                request.UseDatabase = false;
                _topListToken = request.Send(_owner._sendManager, this, null);
            }

            public void Add(TokenImpl userRequest)
            {
                AssertInThread();
                _allUserRequests.Add(userRequest);
                bool changed = false;
                int count;
                foreach (string formula in userRequest.FormulaSet)
                {
                    _referenceCounts.TryGetValue(formula, out count);
                    // A rebuild is needed only when a formula goes from zero to one reference. A
                    // token whose formulas are all present already reuses the running request.
                    if (0 == count)
                    {
                        changed = true;
                    }
                    count++;
                    _referenceCounts[formula] = count;
                }
                if (changed)
                {
                    _needsAttention.Add(this);
                }
            }

            public void Cancel(TokenImpl userRequest)
            {
                AssertInThread();
                // An unknown or already cancelled token is ignored, which keeps the counts from
                // going below zero.
                if (!_allUserRequests.Remove(userRequest))
                    return;
                bool changed = false;
                foreach (string formula in userRequest.FormulaSet)
                {
                    int count = _referenceCounts[formula];
                    count--;
                    if (0 == count)
                    {
                        _referenceCounts.Remove(formula);
                        changed = true;
                    }
                    else
                    {
                        _referenceCounts[formula] = count;
                    }
                }
                if (changed)
                {
                    _needsAttention.Add(this);
                }
            }

            public string GetSymbol()
            {
                return _symbol;
            }

            void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                // Server rows arrive on another thread and are moved to the worker, where
                // _allUserRequests is read.
                StockDataManager.DoInThread(() =>
                {
                    // We asked for exactly one symbol, so anything else is ignored.
                    if (rows.Count == 1)
                    {
                        SendRowData(rows[0]);
                    }
                });
            }

            public void SendRowData(RowData rowData)
            {
                AssertInThread();
                // Every token for the symbol gets the whole row, whatever formulas it asked for.
                // An exception in one callback does not stop the rest.
                foreach (TokenImpl userRequest in _allUserRequests)
                {
                    try
                    {
                        Response response = new Response();
                        response.RowData = rowData;
                        response.Token = userRequest;
                        // The callback runs on the context of the thread that subscribed (the GUI
                        // thread), or here when that thread had none.
                        if (null == userRequest.Context)
                            userRequest.Callback(response);
                        else
                            userRequest.Context.Post(state => { try { userRequest.Callback(response); } catch (Exception) { } }, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
            {
            }

            void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
            {
                // After a disconnect the symbol is queued for a rebuild, which sends a new
                // request.
                StockDataManager.DoInThread(() => _needsAttention.Add(this));
            }

            /// <summary>
            /// A first in, first out queue which holds each item at most once.
            /// </summary>
            private class UniqueFifo<T> where T : class
            {
                private readonly Queue<T> _fifo = new Queue<T>();
                private readonly HashSet<T> _unique = new HashSet<T>();

                public void Add(T item)
                {
                    if (_unique.Add(item))
                    {
                        _fifo.Enqueue(item);
                    }
                }

                public T Get()
                {
                    // _unique and _fifo always hold the same items, so the count check also
                    // protects Dequeue.
                    if (0 == _unique.Count)
                        return null;
                    T result = _fifo.Dequeue();
                    _unique.Remove(result);
                    return result;
                }
            }
        }

        public interface Token
        {
            void Cancel();

            /// <summary>
            /// This is an opaque value.
            /// It is passed back to you in the onCallback argument.
            /// You can do what you need to do with it.
            /// If it is null, we use onCallback to distinguish between different queries.
            /// If it is not null, then we use this object instead.
            /// </summary>
            object ClientInfo { get; }

            /// <summary>
            /// The stock symbol we are watching.
            /// </summary>
            string Symbol { get; }

            /// <summary>
            /// The formula we are interested in.
            /// These are the entries we are going to ask the server for.
            /// </summary>
            string[] Formulas { get; }
        }

        static private readonly Queue<Action> _eventQueue = new Queue<Action>();
        static private readonly ManualResetEventSlim _eventsAvailable = new ManualResetEventSlim(false);

        /// <summary>
        /// One manager per send manager, while the worker thread and the event queue are shared by
        /// all of them.
        /// </summary>
        static private readonly Dictionary<ISendManager, StockDataManager> _instances = new Dictionary<ISendManager, StockDataManager>();
        static private StockDataManager _main;

        /// <summary>
        /// This is our instance for the current connection.  We make a new StockDataManager every time
        /// we make a new connection to the server.
        /// </summary>
        /// <param name="sendManager"></param>
        /// <returns></returns>
        static public StockDataManager Find(ISendManager sendManager)
        {
            lock (_instances)
            {
                StockDataManager result;
                if (_instances.TryGetValue(sendManager, out result))
                {
                    return result;
                }
                result = new StockDataManager(sendManager);
                _instances.Add(sendManager, result);
                return result;
            }
        }

        /// <summary>
        /// If you don't need a StockDataManager for a special connection, this
        /// is a convenient way to get one.  Just call this and it encapsulates
        /// all of the details.
        /// </summary>
        /// <returns></returns>
        static public StockDataManager Find()
        {
            // Not locked, so two threads racing here both call Find(ISendManager), which returns
            // the same instance.
            if (null == _main)
            {
                _main = Find(ConnectionMaster.First.SendManager);
            }
            return _main;
        }

        private StockDataManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        private static void MainLoop()
        {
            // Only the worker thread sets this thread-static flag.
            _correctThread = true;
            while (true)
            {
                while (true)
                {
                    Action action;
                    lock (_eventQueue)
                    {
                        if (0 == _eventQueue.Count)
                        {
                            // Drains every queued action before doing any idle work, so subscribe
                            // and cancel changes are applied before rebuilds.
                            break; // Leave the while() loop!
                        }
                        action = _eventQueue.Dequeue();
                    }
                    try
                    {
                        action();
                    }
                    catch (Exception)
                    {
                    }
                }
                if (!SymbolRequest.OnIdle())
                {
                    // The wait comes before the reset. An action queued after the drain leaves the
                    // event set, and the loop goes round again instead of blocking.
                    _eventsAvailable.Wait();
                    _eventsAvailable.Reset();
                }
            }
        }

        static StockDataManager()
        {
            // The worker is a background thread so it does not keep the process alive.
            new Thread(MainLoop) { IsBackground = true }.Start();
        }

        private void Remove(SymbolRequest symbolRequest)
        {
            AssertInThread();
            _allRequests.Remove(symbolRequest.GetSymbol());
        }
    }
}
