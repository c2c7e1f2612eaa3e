/*
 * Builds a top list request from optional settings and extra column formulas, sends it as an
 * "ms_top_list_start" message through an ISendManager, and routes the server's replies to a
 * Listener. Send makes a unique name, a TokenImpl holding that name and the cancel token, and a
 * CallbackInfo passed along as client state. OnResponse casts that state back, reports a null body
 * as a disconnect, and otherwise reads the TOPLIST node as either rows or metadata. Cancel on the
 * token sends a matching "ms_top_list_stop" under the same name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using System.Web; // Note that this is in System.Web.dll, which isn't in the Client Profile of .Net.

namespace CyleNia.ZenbeLio
{
    public class TopListRequest
    {
        /// <summary>
        /// Static and bumped with Interlocked in Send, so names such as "tlr1" and "tlr2" differ
        /// across every request in the process, even when sent from several threads; the stop
        /// message relies on that name.
        /// </summary>
        static long _counter = 0;
        /// <summary>
        ///  See <see cref="StartToplist"/> .
        /// </summary>
        public string Collaborate { get; set; }
        /// <summary>
        /// See <see cref="StartToplist"/> .
        /// Note that this is has some documentation to "inherit".
        /// </summary>
        public bool? SkipMetaData { get; set; }
        /// <summary>
        /// Documentation for the request object in general is here,
        /// so all sub-classes can inherit it.
        /// The request is an object that gets passed around.
        /// Different classes might retrieve different pieces of information from it.
        /// <see cref="StartToplist"/> .
        /// </summary>
        public bool? UseDatabase { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public DateTime? LastUpdate { get; set; }

        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public bool Streaming { get; set; }

        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public bool? SaveToMru { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public bool? CollaborateColumns { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public bool? OutsideMarketHours { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public int? ResultCount { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public string SingleSymbol { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public string SortFormula { get; set; }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public string WhereFormula { get; set; }

        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public void AddExtraColumn(string wireName, string formula)
        {
            // Only the formula is checked here; a null formula would otherwise reach the wire
            // encoding.
            if (null == formula)
                throw new ArgumentNullException("formula");
            // The dictionary is created on first use, so it stays null until a column is added,
            // and Quote then sends null for it. A new dictionary is empty, so the duplicate check
            // is skipped.
            if (null == ExtraColumnFormulas)
                ExtraColumnFormulas = new Dictionary<string, string>();
            else if (ExtraColumnFormulas.ContainsKey(wireName))
            {
                // A repeated wire name is accepted only with the same formula: "x" with "[A]" then
                // "x" with "[A]" just returns, while "x" with "[B]" throws an ArgumentException
                // that names both formulas.
                if (ExtraColumnFormulas[wireName] != formula)
                    throw new ArgumentException("Formula for '" + wireName + "' changed from '" + ExtraColumnFormulas[wireName] + "' to '" + formula + "'");
                else
                    return;
            }
            ExtraColumnFormulas[wireName] = formula;
        }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public string AddExtraColumn(string internalCode)
        {
            // The formula is the internal code in brackets, so "Price" becomes "[Price]". The wire
            // name is returned so the caller knows the key it was registered under.
            string wireName = CommonAlertFields.GetFilterWireName(internalCode);
            string formula = "[" + internalCode + "]";
            AddExtraColumn(wireName, formula);
            return wireName;
        }

        /// <summary>
        /// Fixed wire name to formula pairs used by AddStandardRowDataColumns; being static and
        /// readonly, they are shared by every request.
        /// </summary>
        private static readonly Dictionary<string, string> StandardRowDataColumns = new Dictionary<string, string>()
            {
              { CommonAlertFields.SYMBOL, "[D_Symbol]" },
              { CommonAlertFields.EXCHANGE, "[D_Exch]" },
              { "four_digits", "price<1.0" }
            };
        public void AddStandardRowDataColumns()
        {
            // Each pair goes through AddExtraColumn, so calling this twice is harmless. If one of
            // these names was added earlier with a different formula, it throws.
            foreach (KeyValuePair<string, string> pair in StandardRowDataColumns)
                AddExtraColumn(pair.Key, pair.Value);
        }
        /// <summary>
        /// <see cref="StartToplist"/>
        /// </summary>
        public Dictionary<string, string> ExtraColumnFormulas { get; set; }

        /// <summary>
        /// Handle returned by Send and passed back to every Listener call, so a listener can tell
        /// which request a callback belongs to.
        /// </summary>
        public interface Token
        {
            void Cancel();
            object GetClientInfo();
            TopListRequest GetRequest();
            TopListInfo GetMetaData();
        }
        /// <summary>
        /// Turns a Csharp string into one that can be sent over the wire as part of an HTTP request.
        /// </summary>
        private string Quote(string original)
        {
            return HttpUtility.UrlEncode(original);
        }
        /// <summary>
        /// Joins URL-encoded key=value pairs with '&amp;'. For example {a:"1 2", b:"x"} gives
        /// "a=1+2&amp;b=x", in the dictionary's enumeration order. A null or empty dictionary gives
        /// null, not "".
        /// </summary>
        private string Quote(Dictionary<string, string> original)
        {
            if (null == original)
                return null;
            // sb stays null until the first pair, so '&' goes only between pairs and an empty
            // dictionary can be detected at the end.
            StringBuilder sb = null;
            foreach (KeyValuePair<string, string> pair in original)
            {
                if (null == sb)
                    sb = new StringBuilder();
                else
                    sb.Append('&');
                sb.Append(Quote(pair.Key));
                sb.Append('=');
                sb.Append(Quote(pair.Value));
            }
            if (null == sb)
                return null;
            else
                return sb.ToString();
        }
        /// <summary>
        /// Send a Top List request.
        /// <see cref="StartToplist"/>
        /// </summary>
        public Token Send(ZenbeLio.Interfaces.ISendManager sendManager, Listener listener, object clientInfo = null)
        {
            TalkWithServer.CancelToken cancelToken = new TalkWithServer.CancelToken();
            string name = "tlr" + Interlocked.Increment(ref _counter);
            // The token is built before sending so the same object can be returned to the caller
            // and handed to every callback.
            TokenImpl tokenImpl = new TokenImpl(sendManager, name, cancelToken, clientInfo, this);
            CallbackInfo callbackInfo = new CallbackInfo(listener, tokenImpl);
            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
                "command", "ms_top_list_start",
                "name", name,
                "collaborate", Collaborate,
                "skip_metadata", SkipMetaData,
                "use_database", UseDatabase,
                "last_update", LastUpdate,
                "streaming", Streaming,
                "save_to_mru", SaveToMru,
                "collaborate_columns", CollaborateColumns,
                "outside_market_hours", OutsideMarketHours,
                "result_count", ResultCount,
                "single_symbol", SingleSymbol,
                "sort_formula", SortFormula,
                "where_formula", WhereFormula,
                "extra_column_formulas", Quote(ExtraColumnFormulas));
            // Streaming is passed both in the message and as the SendManager flag. callbackInfo
            // comes back as the clientId argument of OnResponse.
            sendManager.SendMessage(message, OnResponse, Streaming, callbackInfo, cancelToken);
            return tokenImpl;
        }

        /// <summary>
        /// Bundles the listener and token into one object, because SendMessage carries a single
        /// state value back to the callback.
        /// </summary>
        private class CallbackInfo
        {
            public readonly Listener Listener;
            public readonly TokenImpl TokenImpl;
            public CallbackInfo(Listener listener, TokenImpl tokenImpl)
            {
                Listener = listener;
                TokenImpl = tokenImpl;
            }
        }

        private class TokenImpl : Token
        {
            private readonly ZenbeLio.Interfaces.ISendManager _sendManager;
            private readonly string _name;
            private readonly TalkWithServer.CancelToken _cancelToken;
            private readonly object _clientInfo;
            private readonly TopListRequest _request;
            /// <summary>
            /// The only mutable field. It is null until an "info" reply arrives, and OnResponse
            /// sets it before calling OnMetaData.
            /// </summary>
            private TopListInfo _metaData;
            public object GetClientInfo()
            {
                return _clientInfo;
            }
            public TopListRequest GetRequest()
            {
                return _request;
            }
            public TopListInfo GetMetaData()
            {
                return _metaData;
            }
            public void SetMetaData(TopListInfo newValue)
            {
                _metaData = newValue;
            }
            public TokenImpl(ZenbeLio.Interfaces.ISendManager sendManager, string name, TalkWithServer.CancelToken cancelToken, object clientInfo, TopListRequest request)
            {
                _sendManager = sendManager;
                _name = name;
                _cancelToken = cancelToken;
                _clientInfo = clientInfo;
                _request = request;
            }
            /// <summary>
            /// Cancels the token given with the start message, then sends a stop under the same
            /// name with no callback and no cancel token.
            /// </summary>
            public void Cancel()
            {
                _cancelToken.Cancel();
                _sendManager.SendMessage(TalkWithServer.CreateMessage(
                    "command", "ms_top_list_stop",
                    "name", _name), null, false, null, null);
            }
        }

        public interface Listener
        {
            void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, Token token);
            void OnMetaData(Token token);
            void OnDisconnect(Token token);
        }

        private void OnResponse(byte[] body, object clientId)
        {
            CallbackInfo callbackInfo = (CallbackInfo)clientId;
            // A null body marks the end of the connection, so the listener gets OnDisconnect and
            // nothing is parsed.
            if (null == body)
            {
                callbackInfo.Listener.OnDisconnect(callbackInfo.TokenImpl);
                return;
            }
            // The TOPLIST node is read from the first child of the parsed body.
            XmlNode topList = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "TOPLIST");
            // Only "data" and "info" are handled; any other TYPE is ignored without a callback.
            switch (XmlHelper.Property(topList, "TYPE", ""))
            {
                case "data":
                    {
                        // Missing or undecodable times may come through as null, which is why
                        // OnRowData takes DateTime? values.
                        DateTime? start = ServerFormats.DecodeServerTime(XmlHelper.Property(topList, "START_TIME", ""));
                        DateTime? end = ServerFormats.DecodeServerTime(XmlHelper.Property(topList, "END_TIME", ""));
                        callbackInfo.Listener.OnRowData(DecodeRows(topList), start, end, callbackInfo.TokenImpl);
                    }
                    break;
                case "info":
                    {
                        XmlNode client = XmlHelper.Node(topList, "CLIENT_COOKIE");
                        string cookie = XmlHelper.Property(client, "VALUE", "");
                        TopListInfo metaData = new TopListInfo();
                        // Config is null when SHORT_FORM is missing, while WindowName defaults to
                        // "".
                        metaData.Config = XmlHelper.Property(topList, "SHORT_FORM", null);
                        metaData.WindowName = XmlHelper.Property(topList, "WINDOW_NAME", "");
                        // ServerSort is set only when a SORT_BY node exists; otherwise it keeps
                        // its default.
                        if (XmlHelper.Node(topList, "SORT_BY") != null)
                        {
                            metaData.ServerSort = XmlHelper.Property(XmlHelper.Node(topList, "SORT_BY"), "FIELD", "");
                        }
                        var columns = new List<ColumnInfo>();
                        foreach(XmlNode column in XmlHelper.Enum(XmlHelper.Node(topList, "COLUMNS")))
                        {
                            columns.Add(new ColumnInfo(column, "TOP_LIST_WINDOW"));
                        }
                        metaData.Columns = columns.AsReadOnly();
                        // The metadata is stored before notifying, so the listener's call to
                        // GetMetaData sees the new value.
                        callbackInfo.TokenImpl.SetMetaData(metaData);
                        callbackInfo.Listener.OnMetaData(callbackInfo.TokenImpl);
                    }
                    break;
            }
        }

        /// <summary>
        /// Every attribute becomes one entry keyed by its local name; for example &lt;ROW a="1"
        /// b="x"/&gt; gives Data a="1", b="x".
        /// </summary>
        private static RowData DecodeRow(XmlNode asXml)
        {
            RowData ans = new RowData();
            foreach(XmlAttribute attribute in asXml.Attributes)
            {
                ans.Data[attribute.LocalName] = attribute.Value;
            }
            return ans;
        }

        /// <summary>
        /// Makes one RowData per child node of the TOPLIST element, in document order.
        /// </summary>
        private static List<RowData> DecodeRows(XmlNode asXml)
        {
            var ans = new List<RowData>();
            foreach(XmlNode row in XmlHelper.Enum(asXml))
            {
                ans.Add(DecodeRow(row));
            }
            return ans;
        }
    }
}
