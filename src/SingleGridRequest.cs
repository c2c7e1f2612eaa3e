/*
 * Builds one streaming chart-data request for a primary symbol plus optional comparison symbols
 * and queues it through the send manager with a cancel token. Each response body arrives through
 * GetDataResponse, is moved to the owner control's thread, parsed from XML into a Response and
 * handed to the callback. Valid responses are counted, and once every symbol has answered the
 * listener is cancelled. A null body re-queues the same message, and Abort stops further
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using CyleNia.ServerConnection;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class SingleGridRequest
    {
        public readonly string PrimarySymbol;
        public List<string> ComparisonSymbols;

        private Dictionary<string, byte[]> _message;
        private Control _owner;
        private ISendManager _sendManager;
        private Action<Response> _callBack;
        private TalkWithServer.CancelToken _cancelTokenForMessageRequests;

        public string AllSymbolsMessageRequest
        {
            get
            {
                // For primary AAA with comparisons BBB and CCC this yields "AAA BBB CCC"; a null
                // or empty comparison list leaves just the primary.
                var symbolList = new List<string>() {PrimarySymbol};

                if (ComparisonSymbols != null && ComparisonSymbols.Any())
                    symbolList.AddRange(ComparisonSymbols);

                return string.Join(" ", symbolList);
            }
        }

        public int ExpectedCallbackCount
        {
            get
            {
                // One response per symbol; two comparison symbols give 3.
                var primaryCount = 1;
                var compareCount = ComparisonSymbols == null ? 0 : ComparisonSymbols.Count();
                return primaryCount + compareCount;
            }
        }

        public SingleGridRequest(string primarySymbol, string prototype, int rowCount, int extraRowCount,
            DateTime? startBefore, DateTime? sinceDate, DateTime? oldestAnchor,
            ISendManager sendManager, Control owner, Action<Response> callBack, List<string> comparisonSymbols = null)
        {
            PrimarySymbol = primarySymbol;
            ComparisonSymbols = comparisonSymbols;
            // A new Control has no window handle, so InvokeRequired is false and responses are
            // then handled on the thread that delivers them.
            _owner = owner ?? new Control();
            _sendManager = sendManager;
            _callBack = callBack;
            long? startBefore_t = null;
            if (startBefore != null)
            {
                startBefore_t = startBefore.ToTimeT();
            }
            long? sinceDate_t = null;
            if (sinceDate != null)
            {
                sinceDate_t = sinceDate.ToTimeT();
            }
            long? oldestAnchor_t = null;
            if (oldestAnchor != null)
            {
                oldestAnchor_t = oldestAnchor.ToTimeT();
            }
            // Alternating name and value pairs for CreateMessage; each date was converted with
            // ToTimeT above and stays null when not given.
            var message = new object[]
                {
                    "command", "candles_command",
                    "subcommand", "chart_data",
                    "prototype", prototype,
                    "symbols", AllSymbolsMessageRequest,
                    "start_before", startBefore_t,
                    "at_least_from", oldestAnchor_t,
                    "since", sinceDate_t,
                    "row_count", rowCount,
                    "extra_row_count", extraRowCount
                };
            _cancelTokenForMessageRequests = new TalkWithServer.CancelToken();
            _message = TalkWithServer.CreateMessage(message);
            // Streaming lets several responses arrive for this one request, and the token lets the
            // listener be dropped later.
            _sendManager.SendMessage(_message, GetDataResponse, true, null, _cancelTokenForMessageRequests);
        }

        public void Abort()
        {
            // CancelListenerCallback must run before _sendManager is cleared, since it does
            // nothing without a send manager; a null _callBack makes responses still in flight
            // return early.
            _callBack = null;
            CancelListenerCallback();
            _message?.Clear();
            _message = null;
            _sendManager = null;
        }

        public void CancelListenerCallback()
        {
            // Repeated calls are harmless because the token is nulled after the first cancel.
            if (_cancelTokenForMessageRequests == null || _sendManager == null)
                return;
            _sendManager.CancelMessage(_cancelTokenForMessageRequests);
            _cancelTokenForMessageRequests = null;
        }

        private void GetDataResponse(byte[] body, object clientId)
        {
            BeginInvokeIfRequired(_owner, delegate { ResponseInThread(body); });
        }

        public class Response
        {
            public string Symbol;
            public string CsvData;

            public bool IsPrimarySymbol { get; set; }

            public bool IsComparisonSymbol
            {
                get { return !IsPrimarySymbol; }
            }

            public bool IsValid
            {
                get { return !String.IsNullOrEmpty(Symbol) && !String.IsNullOrEmpty(CsvData); }
            }
        }

        [XmlRoot("API")]
        public class SingleGridResponse
        {
            [XmlAttribute("symbol")]
            public string Symbol;

            [XmlAttribute("type")]
            public string Type;

            [XmlText]
            public string CsvData;
        }

        private void ResponseInThread(byte[] body)
        {
            if (_callBack == null)
                return;

            // A null body is treated as a lost stream. The same message is queued again, streaming
            // and with the same cancel token, and the per-symbol count restarts at zero.
            if (body == null)
            {
                _sendManager.SendMessage(_message, GetDataResponse, true, null, _cancelTokenForMessageRequests);
                CallbackCount = 0;
                return;
            }

            var resp = PopulateResponseSymbolData(body);

            // Counts valid responses, not distinct symbols. With a primary and two comparisons the
            // third valid response cancels the listener, yet it still reaches the callback, as
            // invalid responses do.
            if(resp.IsValid) CallbackCount++;

            if (CallbackCount == ExpectedCallbackCount)
                CancelListenerCallback();

            _callBack(resp);
        }

        private int CallbackCount;

        private Response PopulateResponseSymbolData(byte[] body)
        {
            // The body is XML whose API root has symbol and type attributes and the CSV as its
            // text.
            var xd = XmlHelper.Get(body);
            var xs = new System.Xml.Serialization.XmlSerializer(typeof(SingleGridResponse));

            SingleGridResponse sgr = null;

            using (var xr = new XmlNodeReader(xd))
            {
                sgr = (SingleGridResponse)xs.Deserialize(xr);
            }

            // Exact string match; any other symbol is reported as a comparison symbol.
            var isPrimarySymbol = sgr.Symbol == PrimarySymbol;
            // A type other than "result" gives empty CSV, which makes the Response invalid.
            var csvData = sgr.Type == "result" ? sgr.CsvData : String.Empty;

            return new Response()
                   {
                       Symbol = sgr.Symbol,
                       CsvData = csvData,
                       IsPrimarySymbol = isPrimarySymbol
                   };
        }

        private static void BeginInvokeIfRequired(Control control, MethodInvoker code)
        {
            // Off the handle's thread the work is queued with BeginInvoke and this returns at
            // once; if the control was disposed meanwhile, the response is dropped.
            if (control.InvokeRequired)
            {
                try
                {
                    control.BeginInvoke(code);
                }
                catch (InvalidOperationException)
                {
                    // Control disposed during call.
                }
            }
            else if (!control.IsDisposed)
            {
                code.Invoke();
            }
        }
    }
}
