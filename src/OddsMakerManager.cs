/*
 * Defines the settings for a server-side Odds Maker run, the client objects that send those runs
 * and route their streamed results, a per-window journal performance subscription, and a ping loop
 * that watches connection health. An OddsMakerRequest is saved to and loaded from XML, then handed
 * to OddsMakerManager.GetOddsMaker; Start registers the run by window id and sends it as a flat
 * key/value command. One shared listen channel delivers every run's results, and the manager
 * dispatches each result node to its run by the WINDOW id. PerformanceDataManager and PingManager
 * are separate: the first tracks journal listeners by window id, the second pings every five
 * seconds and soft-resets the connection after twenty seconds without a reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Xml;

using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using System.Text;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Specify all values that requests can have.
    /// Allow for the client to save this information and resubmit it later.
    /// </summary>
    public class OddsMakerRequest
    {
        #region Data for Odds Maker
        /// <summary>
        /// 
        /// The coded filter to determine the profit target for each trade.
        /// For backward compatibility this opperates from the "UseTargetFilter" property.  This may be overwritten if not using the target filter.
        /// </summary>
        public string TargetFilter { get; set; }

        /// <summary>
        /// 
        /// If the target amount is based on the filter property or if it is the fixed amount. 
        /// </summary>
        private bool _useTargetFilter;
        public bool UseTargetFilter
        {
            get { return _useTargetFilter; }
            set { _useTargetFilter = value; }
        }

        /// <summary>
        /// The coded filter to determine the stop loss for each trade.
        /// </summary>
        public string StopFilter { get; set; }

        /// <summary>
        /// 
        /// If the stop loss amount is based on the filter property or if it is the fixed amount. 
        /// </summary>
        private bool _useStopFilter;
        public bool UseStopFilter
        {
            get { return _useStopFilter; }
            set { _useStopFilter = value; }
        }

        public OddsMakerRequest()
        { }

        /// <summary>
        /// Tells SendRequestNow to send xml_mode 1 and makes progress messages go to the XML
        /// progress event instead of the RTF text event. Save and Load do not write or read this
        /// property, so it keeps whatever value it already had.
        /// </summary>
        public bool XmlMode { get; set; }
        public bool SuccessDirectionUp { get; set; }
        public bool SuccessTypePercent { get; set; }
        public double SuccessMinMove { get; set; }
        public int EntryTimeStart { get; set; }
        public int EntryTimeEnd { get; set; }
        public TimeoutType TimeoutType { get; set; }
        public int BeforeCloseMinutes { get; set; }
        public int TimeoutMinutes { get; set; }
        public int AtOpenDays { get; set; }
        public int AtCloseDays { get; set; }
        public int DaysOfTest { get; set; }
        public int SkipDays { get; set; }
        public double? ProfitTarget { get; set; }
        public double? StopLoss { get; set; }
        public bool StopLossWiggle { get; set; }
        public string EntryCondition { get; set; }
        public ExitConditionType ExitConditionType { get; set; }
        public double ExitConditionTrailingStop { get; set; }
        public string ExitConditionAlert { get; set; }
        public SelectedLocation Location { get; set; }
        public bool RequestCsvFile { get; set; }
        public OddsMakerColumnConfiguration ColumnConfig { get; set; }

        /// <summary>
        /// Save this request as part of a larger data description.
        /// </summary>
        /// <param name="description">Store all of our data here.</param>
        public void Save(XmlNode description)
        {
            // Any exception while writing is caught and not rethrown, so the caller gets no signal
            // and the node may hold only the properties written before the failure.
            try
            {
                XmlNode requestNode = XmlHelper.NewNode(description, "ODDSMAKER_REQUEST");
                XmlHelper.SetProperty(requestNode, "SUCCESS_DIRECTION_UP", SuccessDirectionUp);
                XmlHelper.SetProperty(requestNode, "SUCCESS_TYPE_PERCENT", SuccessTypePercent);
                XmlHelper.SetProperty(requestNode, "SUCCESS_MIN_MOVE", SuccessMinMove);
                XmlHelper.SetProperty(requestNode, "ENTRY_TIME_START", EntryTimeStart);
                XmlHelper.SetProperty(requestNode, "ENTRY_TIME_END", EntryTimeEnd);
                XmlHelper.SetProperty(requestNode, "TIMEOUT_TYPE", TimeoutType);
                XmlHelper.SetProperty(requestNode, "BEFORE_CLOSE_MINUTES", BeforeCloseMinutes);
                XmlHelper.SetProperty(requestNode, "TIMEOUT_MINUTES", TimeoutMinutes);
                XmlHelper.SetProperty(requestNode, "AT_OPEN_DAYS", AtOpenDays);
                XmlHelper.SetProperty(requestNode, "AT_CLOSE_DAYS", AtCloseDays);
                XmlHelper.SetProperty(requestNode, "DAYS_OF_TEST", DaysOfTest);
                XmlHelper.SetProperty(requestNode, "SKIP_DAYS", SkipDays);
                // ProfitTarget and StopLoss are written only when they have a value. An absent
                // element is read back by Load with its 0.0 default.
                if (ProfitTarget.HasValue)
                    XmlHelper.SetProperty(requestNode, "PROFIT_TARGET", ProfitTarget);
                XmlHelper.SetProperty(requestNode, "TARGET_FILTER", TargetFilter);
                XmlHelper.SetProperty(requestNode, "USE_TARGET_FILTER", UseTargetFilter);
                if (StopLoss.HasValue)
                    XmlHelper.SetProperty(requestNode, "STOP_LOSS", StopLoss);
                XmlHelper.SetProperty(requestNode, "STOP_FILTER", StopFilter);
                XmlHelper.SetProperty(requestNode, "USE_STOP_FILTER", UseStopFilter);
                XmlHelper.SetProperty(requestNode, "STOP_LOSS_WIGGLE", StopLossWiggle);
                XmlHelper.SetProperty(requestNode, "ENTRY_CONDITION", EntryCondition);
                XmlHelper.SetProperty(requestNode, "EXIT_CONDITION_TYPE", ExitConditionType);
                XmlHelper.SetProperty(requestNode, "EXIT_CONDITION_TRAILING_STOP", ExitConditionTrailingStop);
                XmlHelper.SetProperty(requestNode, "EXIT_CONDITION_ALERT", ExitConditionAlert);
                XmlHelper.SetProperty(requestNode, "LOCATION", Location);
                XmlHelper.SetProperty(requestNode, "REQUEST_CSV_FILE", RequestCsvFile);
                XmlHelper.SetProperty(requestNode, "COLUMN_CONFIG", ColumnConfig);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Load the data from this object from some large description. 
        /// </summary>
        /// <param name="source">Load this data.</param>
        public void Load(XmlNode source)
        {
            // Each property falls back to the default given here when its element is absent. For
            // example, an empty node loads as an upward, dollar-based move of 0.01, with
            // minute-based timeouts and the US location.
            XmlNode requestNode = XmlHelper.Node(source, "ODDSMAKER_REQUEST");

            SuccessDirectionUp = XmlHelper.Property(requestNode, "SUCCESS_DIRECTION_UP", true);
            SuccessTypePercent = XmlHelper.Property(requestNode, "SUCCESS_TYPE_PERCENT", false);
            SuccessMinMove = XmlHelper.Property(requestNode, "SUCCESS_MIN_MOVE", .01);
            EntryTimeStart = XmlHelper.Property(requestNode, "ENTRY_TIME_START", 0);
            EntryTimeEnd = XmlHelper.Property(requestNode, "ENTRY_TIME_END", 30);
            TimeoutType = XmlHelper.PropertyEnum(requestNode, "TIMEOUT_TYPE", TimeoutType.MinutesAfterEntry);
            BeforeCloseMinutes = XmlHelper.Property(requestNode, "BEFORE_CLOSE_MINUTES", 1);
            TimeoutMinutes = XmlHelper.Property(requestNode, "TIMEOUT_MINUTES", 1);
            AtOpenDays = XmlHelper.Property(requestNode, "AT_OPEN_DAYS", 1);
            AtCloseDays = XmlHelper.Property(requestNode, "AT_CLOSE_DAYS", 1);
            DaysOfTest = XmlHelper.Property(requestNode, "DAYS_OF_TEST", 1);
            SkipDays = XmlHelper.Property(requestNode, "SKIP_DAYS", 1);
            // A missing PROFIT_TARGET or STOP_LOSS is loaded as 0.0 rather than left null.
            ProfitTarget = XmlHelper.Property(requestNode, "PROFIT_TARGET", 0.0);
            TargetFilter = XmlHelper.Property(requestNode, "TARGET_FILTER", "");
            UseTargetFilter = XmlHelper.Property(requestNode, "USE_TARGET_FILTER", false);
            StopLoss = XmlHelper.Property(requestNode, "STOP_LOSS", 0.0);
            StopFilter = XmlHelper.Property(requestNode, "STOP_FILTER", "");
            UseStopFilter = XmlHelper.Property(requestNode, "USE_STOP_FILTER", false);
            StopLossWiggle = XmlHelper.Property(requestNode, "STOP_LOSS_WIGGLE", false);
            EntryCondition = XmlHelper.Property(requestNode, "ENTRY_CONDITION", "");
            ExitConditionType = XmlHelper.PropertyEnum(requestNode, "EXIT_CONDITION_TYPE", ExitConditionType.None);
            ExitConditionTrailingStop = XmlHelper.Property(requestNode, "EXIT_CONDITION_TRAILING_STOP", 1.0);
            ExitConditionAlert = XmlHelper.Property(requestNode, "EXIT_CONDITION_ALERT", "");
            Location = XmlHelper.PropertyEnum(requestNode, "LOCATION", SelectedLocation.US);
            RequestCsvFile = XmlHelper.Property(requestNode, "REQUEST_CSV_FILE", true);
            ColumnConfig = XmlHelper.PropertyEnum(requestNode, "COLUMN_CONFIG", OddsMakerColumnConfiguration.Strategy);
        }
        #endregion
    }

    /// <summary>
    /// Owns the single Odds Maker listen channel and the table of running requests keyed by window
    /// id. Runs created by GetOddsMaker are not tracked until their Start is called.
    /// </summary>
    public class OddsMakerManager
    {
        /// <summary>
        /// Hacking the server side of Odds Maker.
        /// When processing odds maker, most other work is set aside.
        /// So the three areas where the server is limited to one thread are bottlenecks.
        /// This will also be an issue when we add trade filters.
        /// 
        /// As a part of the hack, if this is set to true with request that request will be send to one server
        /// for minimal priority while the other is still available for lower priority work such as updating profiles.
        /// </summary>
        public static volatile bool LotsOfResults = false;

        /// <summary>
        /// Wait until the first Odds Maker request to open the channel.
        /// If we open it too soon, the server will try to cancel all the outstanding requests.
        /// </summary>
        private bool _channelIsOpen = false;

        private readonly ISendManager _sendManager;

        /// <summary>
        /// Counts result nodes whose window id was not in _windows; each of these also triggers a
        /// cancel message to the server.
        /// </summary>
        private int _deletedOddsMakerDataCount;

        /// <summary>
        /// Returns a new, unregistered run. Nothing is sent until Start.
        /// </summary>
        public OddsMaker GetOddsMaker(OddsMakerRequest request)
        {
            return new OddsMakerImpl(request, this);
        }

        /// <summary>
        /// Guards _windows, the channel flag and each run's CSV buffer and disposition changes.
        /// </summary>
        private object _mutex = new object();

        private Dictionary<string, OddsMakerImpl> _windows = new Dictionary<string, OddsMakerImpl>();

        internal OddsMakerManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>
        /// Sends oddsmaker_listen once and routes every later reply on it to Response. Further
        /// calls return at once until Response clears the flag.
        /// </summary>
        private void OpenChannel()
        {
            if (_channelIsOpen)
                return;
            _channelIsOpen = true;
            _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_listen"),
                new TalkWithServer.Response(Response), true, null, null);
        }

        /// <summary>
        /// Handles every reply on the listen channel. A body that XmlHelper.Get cannot turn into a
        /// node is treated as the channel being lost.
        /// </summary>
        private void Response(byte[] body, object unused)
        {
            XmlNode message = XmlHelper.Get(body);
            if (message == null)
            {
                // Clears the flag and resends every registered run. The first resend reopens the
                // channel through OpenChannel, and the rest skip it because the flag is set again.
                // The lock keeps Start from adding to _windows while it is being enumerated.
                lock (_mutex)
                {
                    _channelIsOpen = false;
                    foreach (KeyValuePair<string, OddsMakerImpl> window in _windows)
                        window.Value.SendRequestNow();
                }
                return;
            }
            // Result nodes are the children of the message's first child. The window lookup is
            // done under the lock, but dispatch runs after the lock is released.
            foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(message, 0)))
            {
                OddsMakerImpl window = null;
                string windowId;
                lock (_mutex)
                {
                    windowId = XmlHelper.Property(node, "WINDOW", "");
                    if (_windows.ContainsKey(windowId))
                        window = _windows[windowId];
                }
                // A result for a run that has finished, been stopped or is unknown is counted and
                // cancelled on the server by its window id, even when that id is empty.
                if (window == null)
                {
                    _deletedOddsMakerDataCount++;
                    _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request", "window_id", windowId),
                        null, false, null, null);
                }
                else
                    window.ProcessServerMessage(node);
            }
        }

        /// <summary>
        /// One Odds Maker run. Its disposition moves from NotStarted to Working on Start, then to
        /// Done on Stop or on a finished message. Server results reach it only while it is
        /// registered in the manager's _windows.
        /// </summary>
        private class OddsMakerImpl : OddsMaker
        {
            private static long _lastId;
            private readonly string _id;
            private OddsMakerManager _manager;
            private OddsMakerRequest _request;
            private StringBuilder _csvData;
            private XmlNode _unknownMessageTypeDebug;

            public OddsMakerImpl(OddsMakerRequest request, OddsMakerManager manager)
            {
                // The static counter is bumped under a type-wide lock, so ids are "OM1", "OM2" and
                // so on, unique across all managers in the process.
                lock (typeof(OddsMakerImpl))
                {
                    _lastId++;
                    _id = "OM" + _lastId.ToString();
                }
                _request = request;
                _manager = manager;
            }

            /// <summary>
            /// Builds the request as alternating key and value entries for
            /// TalkWithServer.CreateMessage. It is called by Start for the first send and again by
            /// the manager after a channel loss, so every call restarts the run on the server with
            /// the same window id.
            /// </summary>
            public void SendRequestNow()
            {
                List<object> message = new List<object>();
                message.Add("command");
                message.Add("oddsmaker_new_request");
                message.Add("entry_condition");
                message.Add(_request.EntryCondition);
                message.Add("success_direction");
                message.Add(_request.SuccessDirectionUp ? "+" : "-");
                message.Add("success_type");
                message.Add(_request.SuccessTypePercent ? "%" : "$");
                message.Add("success_min_move");
                message.Add(_request.SuccessMinMove);
                message.Add("at_open_days");
                message.Add(_request.AtOpenDays);
                message.Add("at_close_days");
                message.Add(_request.AtCloseDays);
                message.Add("timeout_type");
                // Any timeout type not listed here, as well as Close, is sent as "close".
                switch (_request.TimeoutType)
                {
                    case TimeoutType.FutureClose:
                        message.Add("future_close");
                        break;
                    case TimeoutType.MinutesAfterEntry:
                        message.Add("minutes");
                        break;
                    case TimeoutType.Open:
                        message.Add("open");
                        break;
                    case TimeoutType.Close:
                    default:
                        message.Add("close");
                        break;
                }
                message.Add("timeout_minutes");
                message.Add(_request.TimeoutMinutes);
                message.Add("before_close_minutes");
                message.Add(_request.BeforeCloseMinutes);
                // A target filter replaces the fixed target completely. If neither the filter nor
                // a fixed target is set, no profit-target key is sent at all. The stop-loss block
                // below follows the same rule.
                if (_request.UseTargetFilter)
                {
                    message.Add("use_target_filter");
                    message.Add("1");
                    message.Add("target_filter");
                    message.Add(_request.TargetFilter);
                }
                else if (_request.ProfitTarget.HasValue)
                {
                    message.Add("profit_target");
                    message.Add(_request.ProfitTarget);
                }
                if (_request.UseStopFilter)
                {
                    message.Add("use_stop_filter");
                    message.Add("1");
                    message.Add("stop_filter");
                    message.Add(_request.StopFilter);
                }
                else if (_request.StopLoss.HasValue)
                {
                    message.Add("stop_loss");
                    message.Add(_request.StopLoss);
                }
                message.Add("stop_loss_wiggle");
                // An unset wiggle is sent as an empty string rather than "0".
                message.Add(_request.StopLossWiggle ? "1" : "");
                message.Add("exit_condition_type");
                string exitCondition = "";
                // Alert exits send the user's alert text as-is. Trailing exits build a coded
                // setting from "TS", then P for percent or V for bars, then D when success is
                // upward or U when downward. For example, TrailingPercent, upward success and a
                // trailing stop of 1.5 give "form=1&Sh_TSPD=on&QTSPD=1.5".
                switch (_request.ExitConditionType)
                {
                    case ExitConditionType.Alert:
                        message.Add("manual");
                        exitCondition = _request.ExitConditionAlert;
                        break;
                    case ExitConditionType.TrailingBars:
                    case ExitConditionType.TrailingPercent:
                        message.Add("auto");
                        exitCondition = "TS";
                        if (_request.ExitConditionType == ExitConditionType.TrailingPercent)
                            exitCondition += "P";
                        else
                            exitCondition += "V";
                        if (_request.SuccessDirectionUp)
                            exitCondition += "D";
                        else
                            exitCondition += "U";
                        exitCondition = "form=1&Sh_" + exitCondition + "=on&Q" + exitCondition + "="
                            + HttpUtility.UrlEncode(_request.ExitConditionTrailingStop.ToString());
                        break;
                    case ExitConditionType.None:
                        message.Add("none");
                        break;
                }
                message.Add("exit_condition");
                message.Add(exitCondition);
                message.Add("entry_time_start");
                message.Add(_request.EntryTimeStart);
                message.Add("entry_time_end");
                message.Add(_request.EntryTimeEnd);
                message.Add("days_of_test");
                message.Add(_request.DaysOfTest);
                message.Add("days_to_skip");
                message.Add(_request.SkipDays);
                message.Add("location");
                if (_request.Location == SelectedLocation.Canada)
                    message.Add("Canada");
                else
                    message.Add("US");
                message.Add("xml_mode");
                message.Add(_request.XmlMode ? "1" : "0");
                message.Add("window_id");
                message.Add(_id);
                message.Add("return_csv_file");
                // A new empty buffer is made on every send, so rows gathered before a resend are
                // dropped. When the CSV file is not requested, the null buffer makes later csv_row
                // and csv_header messages be ignored.
                message.Add(_request.RequestCsvFile ? "streaming" : "0");
                if (_request.RequestCsvFile)
                    _csvData = new StringBuilder();
                else
                    _csvData = null;
                if (LotsOfResults)
                {
                    message.Add("lots_of_results");
                    message.Add("1");
                }
                // The listen channel is opened before the request goes out, so the shared result
                // channel exists when results for this window id begin to arrive.
                _manager.OpenChannel();
                _manager._sendManager.SendMessage(TalkWithServer.CreateMessage(message.ToArray()), null, false, null, null);
            }

            /// <summary>
            /// Only a run that has never been started can start; a stopped or finished run reports
            /// false.
            /// </summary>
            public bool CanStart()
            {
                return OddsMakerDisposition == OddsMakerDisposition.NotStarted;
            }

            /// <summary>
            /// Start itself does not check CanStart. If this window id is still registered,
            /// Dictionary.Add throws. Registering and sending under the lock keeps a channel-loss
            /// resend in Response from running at the same time.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    OddsMakerDisposition = OddsMakerDisposition.Working;
                    _manager._windows.Add(_id, this);
                    SendRequestNow();
                }
                // The status event is raised after the lock is released, so handlers run without
                // _mutex held.
                SendStateChanged();
            }

            /// <summary>
            /// Every call leaves the run Done. Only a run that was Working is unregistered,
            /// cancelled on the server and reported; stopping a NotStarted run just makes CanStart
            /// false, with no event.
            /// </summary>
            public void Stop()
            {
                bool wasWorking;
                lock (_manager._mutex)
                {
                    wasWorking = OddsMakerDisposition == OddsMakerDisposition.Working;
                    OddsMakerDisposition = OddsMakerDisposition.Done;
                    if (wasWorking)
                        _manager._windows.Remove(_id);
                }
                if (wasWorking)
                {
                    _manager._sendManager.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request", "window_id", _id),
                        null, false, null, null);
                    SendStateChanged();
                }
            }

            /// <summary>
            /// Copies the delegate before the null check, so a handler removed in between is not
            /// called on null. Exceptions thrown by handlers are discarded so they do not reach the
            /// manager's dispatch loop. The other events below follow the same pattern.
            /// </summary>
            private void SendStateChanged()
            {
                OddsMakerStatus handler = OddsMakerStatus;
                if (handler != null)
                {
                    try
                    {
                        handler(this);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Dispatches one result node by its TYPE property. It runs on the manager's
            /// listen-channel callback without the lock held.
            /// </summary>
            public void ProcessServerMessage(XmlNode message)
            {
                string type = XmlHelper.Property(message, "TYPE", "");
                switch (type)
                {
                    case "progress":
                        if (_request.XmlMode)
                        {
                            OddsMakerProgressXml xmlHandler = OddsMakerProgressXml;
                            if (xmlHandler != null)
                            {
                                try
                                {
                                    // In XML mode the handler receives the first child of the
                                    // MESSAGE element instead of text.
                                    xmlHandler(XmlHelper.Node(XmlHelper.Node(message, "MESSAGE"), 0), this);
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            OddsMakerProgress progressHandler = OddsMakerProgress;
                            if (progressHandler != null)
                            {
                                try
                                {
                                    string progress = message.InnerXml;
                                    // The node's inner XML is wrapped as an RTF document,
                                    // "{\rtf\ansi" + content + "}", with no separator added after
                                    // the control words.
                                    progress = "{\\rtf\\ansi" + progress + "}";
                                    progressHandler(progress, this);
                                }
                                catch
                                {
                                }
                            }
                        }
                        break;
                    case "finished":
                        {
                            bool wasStarted;
                            lock (_manager._mutex)
                            {
                                // Marks the run Done and unregisters it, so later nodes for this
                                // window id are cancelled by the manager. The status event is
                                // raised only if the run had been started.
                                wasStarted = OddsMakerDisposition != OddsMakerDisposition.NotStarted;
                                OddsMakerDisposition = OddsMakerDisposition.Done;
                                _manager._windows.Remove(_id);
                            }
                            if (wasStarted)
                                SendStateChanged();
                            break;
                        }
                    case "debug":
                        {
                            OddsMakerDebug debugHandler = OddsMakerDebug;
                            if (debugHandler != null)
                            {
                                try
                                {
                                    debugHandler(message.InnerXml, this);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }
                    case "csv_list":
                        {
                            OddsMakerCSV csvHandler = OddsMakerCSV;
                            if (csvHandler != null)
                            {
                                try
                                {
                                    // csv_list carries a whole CSV in one node. Its LF line ends
                                    // become CRLF before it is delivered.
                                    csvHandler(message.InnerText.Replace("\n", "\r\n"), this);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }
                    case "csv_row":
                        {
                            // Rows are kept only while a buffer exists, which is from a send with
                            // the CSV file requested until its csv_header arrives.
                            if (_csvData == null)
                                break;
                            string row = message.InnerText.Replace("\n", "\r\n");
                            lock (_manager._mutex)
                            {
                                _csvData.Append(row);
                            }
                            OddsMakerCSVRow rowHandler = OddsMakerCSVRow;
                            // Unlike the other events, an exception from this row handler is not
                            // caught here.
                            if (rowHandler != null)
                                rowHandler(row, this);
                            break;
                        }
                    case "csv_header":
                        {
                            StringBuilder csvData;
                            // The buffer is swapped out under the lock, so the CSV is delivered
                            // once per send and later rows or headers are ignored. For example,
                            // header "a,b\n" and a buffered row "1,2\r\n" are delivered as
                            // "a,b\r\n1,2\r\n".
                            lock (_manager._mutex)
                            {
                                csvData = _csvData;
                                _csvData = null;
                            }
                            if (csvData == null)
                                break;
                            string csv = message.InnerText.Replace("\n", "\r\n") + csvData.ToString();
                            OddsMakerCSV csvHandler = OddsMakerCSV;
                            if (csvHandler != null)
                            {
                                try
                                {
                                    csvHandler(csv, this);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            break;
                        }
                    case "csv_location":
                        {
                            OddsMakerCsvUrl urlHandler = OddsMakerCsvUrl;
                            if (urlHandler != null)
                            {
                                try
                                {
                                    // Passes the node's text to the handler unchanged.
                                    urlHandler(message.InnerText, this);
                                }
                                catch
                                {
                                }
                            }
                            break;
                        }
                    default:
                        // An unrecognised node is only kept in this field; no event is raised for
                        // it.
                        _unknownMessageTypeDebug = message;
                        break;
                }
            }

            public OddsMakerDisposition OddsMakerDisposition { get; private set; }

            public string DebugData { get; private set; }

            public string ProgressData { get; private set; }

            public event OddsMakerProgress OddsMakerProgress;
            public event OddsMakerProgressXml OddsMakerProgressXml;
            public event OddsMakerDebug OddsMakerDebug;
            public event OddsMakerCSV OddsMakerCSV;
            public event OddsMakerCSVRow OddsMakerCSVRow;
            public event OddsMakerCsvUrl OddsMakerCsvUrl;
            public event OddsMakerStatus OddsMakerStatus;
        }
    }

    /// <summary>
    /// Creates journal performance subscriptions on the first connection, and keeps the ones
    /// currently listening for updates keyed by window id.
    /// </summary>
    public class PerformanceDataManager
    {
        private readonly IConnectionMaster _connectionMaster;

        private static PerformanceDataManager _instance;

        public static PerformanceDataManager Instance()
        {
            // Created on the first call and reused after that.
            return _instance ?? (_instance = new PerformanceDataManager());
        }

        private readonly Dictionary<string, IJournalData> _windows = new Dictionary<string, IJournalData>();

        private PerformanceDataManager()
        {
            _connectionMaster = ConnectionMaster.First;
        }

        /// <summary>
        /// Each call returns a new subscription object, which requests the account list at once.
        /// The code argument is not used in the request.
        /// </summary>
        public IJournalData GetPerformanceData(string code)
        {
            return new PerformanceData(_connectionMaster, this);
        }

        /// <summary>
        /// One journal window: it fetches the account list, and can listen for performance updates
        /// on one account at a time. Replies are accepted only when their window id is empty or
        /// matches this instance's "PO" id.
        /// </summary>
        private class PerformanceData : IJournalData
        {
            private static long _lastId;
            private readonly string _id;
            private readonly PerformanceDataManager _manager;
            private readonly IConnectionMaster _connectionMaster;
            private TalkWithServer.CancelToken _accountRequestCancelToken;
            private TalkWithServer.CancelToken _updateMessageId;
            private DateTime _currentMonth;

            public event JournalUpdateReceivedHandler JournalUpdateReceived;
            public event JournalAccountsReceivedHandler JournalAccountsReceived;

            private readonly List<string> _availableAccounts = new List<string>();
            private string _currentAccountCode = "";

            public PerformanceData(IConnectionMaster connectionMaster, PerformanceDataManager manager)
            {
                _connectionMaster = connectionMaster;
                // Interlocked.Increment gives each instance a distinct id, such as "PO1", even
                // when several are created on different threads.
                _id = "PO" + Interlocked.Increment(ref _lastId).ToString();
                _manager = manager;
                RequestAccounts();
            }

            /// <summary>
            /// Cancels any account request still pending before sending a new one, so only the
            /// newest request's callback stays active.
            /// </summary>
            public void RequestAccounts()
            {
                if (_accountRequestCancelToken != null)
                    _connectionMaster.SendManager.CancelMessage(_accountRequestCancelToken);
                object[] request = new object[] { "command", JournalDataManager.GetFlexCommand(), "subcommand", "journal_get_accounts" };
                _accountRequestCancelToken = new TalkWithServer.CancelToken();
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(request);
                _connectionMaster.SendManager.SendMessage(message, new TalkWithServer.Response(AccountRequestResponse), true, null, _accountRequestCancelToken);
            }

            private void AccountRequestResponse(byte[] body, object clientId)
            {
                // A null body makes the request be sent again. This also happens when the request
                // is resent after an earlier one was cancelled or failed.
                if (body == null)
                {
                    RequestAccounts();
                    return;
                }
                XmlNode node = XmlHelper.Node(XmlHelper.Get(body), 0);
                string type = XmlHelper.Property(node, "type", "");
                string windowId = XmlHelper.Property(node, "window_id", "");
                if (type != "journal_accounts")
                    return;
                if (windowId != "" && windowId != _id)
                    return;
                // The account list is rebuilt from name1 up to name{count}, with empty names
                // skipped, only for a reply meant for this window.
                _availableAccounts.Clear();
                // For example, count 3 with name1 "A", name2 "" and name3 "C" gives the list ["A",
                // "C"].
                int count = XmlHelper.Property(node, "count", 0);
                for (int i = 1; i <= count; i++)
                {
                    string account = GetJournalAccount(node, i);
                    if (account != "")
                        _availableAccounts.Add(account);
                }
                // Handlers receive this instance's own list, which is cleared and refilled by the
                // next matching reply.
                JournalAccountsReceived?.Invoke(_availableAccounts, windowId);
            }

            private string GetJournalAccount(XmlNode node, int i)
            {
                return XmlHelper.Property(node, "name" + i.ToString(), "");
            }

            /// <summary>
            /// Saves the account and month so a failed listener can be resubscribed with them. The
            /// previous listener callback is cancelled first, so only one update stream feeds this
            /// window. Registration in the manager is done only once per id.
            /// </summary>
            public void SubscribeToUpdates(string accountCode, DateTime month)
            {
                _currentAccountCode = accountCode;
                _currentMonth = month;
                CancelPreviousListenerCallback();
                if (!_manager._windows.ContainsKey(_id))
                    _manager._windows.Add(_id, this);
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", JournalDataManager.GetFlexCommand(),
                    "subcommand", "journal_add_performance_listener", "account", accountCode, "window_id", _id);
                _updateMessageId = new TalkWithServer.CancelToken();
                _connectionMaster.SendManager.SendMessage(message, new TalkWithServer.Response(PerformanceMessageReceived), true, null, _updateMessageId);
            }

            /// <summary>
            /// The local callback is cancelled before the server is told to remove the listener, so
            /// no updates are delivered after this call.
            /// </summary>
            public void UnsubscribeToUpdates()
            {
                CancelPreviousListenerCallback();
                Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", JournalDataManager.GetFlexCommand(),
                    "subcommand", "journal_remove_performance_listener", "window_id", _id);
                _connectionMaster.SendManager.SendMessage(message, null, false, null, null);
                if (_manager._windows != null && _manager._windows.ContainsKey(_id))
                    _manager._windows.Remove(_id);
            }

            private void PerformanceMessageReceived(byte[] body, object clientId)
            {
                // A null body resubscribes with the last account and month, which also replaces
                // the token.
                if (body == null)
                {
                    SubscribeToUpdates(_currentAccountCode, _currentMonth);
                    return;
                }
                XmlNode node = XmlHelper.Node(XmlHelper.Get(body), 0);
                string type = XmlHelper.Property(node, "type", "");
                // The epoch defaults to 0 when the reply has none.
                int epoch = XmlHelper.Property(node, "epoch", 0);
                string windowId = XmlHelper.Property(node, "window_id", "");
                string account = XmlHelper.Property(node, "account", "");
                if (type != "performance")
                    return;
                if (windowId != "" && windowId != _id)
                    return;
                JournalUpdateReceived?.Invoke(this, node, epoch, account, windowId, type);
            }

            /// <summary>
            /// Clearing the token makes a second call do nothing until a new subscription sets it
            /// again.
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

    /// <summary>
    /// Keeps a fully connected session alive and measured. It sends a ping every five seconds on
    /// the connection's timer and reports half the round trip as a one-way time. If no reply has
    /// arrived for twenty seconds, it soft-resets the connection.
    /// </summary>
    public class PingManager
    {
        private DateTime _lastSendTime;
        private DateTime _nextSendTime;
        private DateTime _cutOffTime;
        private TalkWithServer _serverConnection;
        private ConnectionLifeCycle _connectionLifeCycle;

        public event PingUpdate PingUpdate;

        private void ResetCutOffTime()
        {
            // Each ping reply moves the deadline twenty seconds forward; OnTimer soft-resets the
            // connection once the deadline has passed.
            _cutOffTime = DateTime.Now.AddSeconds(20);
        }

        private void SendNow()
        {
            // The field is read once into a local, so a connection set by OnConnect during this
            // call does not change the one used. Before the first full connection, this call does
            // nothing.
            TalkWithServer serverConnection = _serverConnection;
            if (serverConnection == null)
                return;
            _lastSendTime = DateTime.Now;
            _nextSendTime = _lastSendTime.AddSeconds(5);
            // The stopwatch restarts on every ping, so a late reply is timed from the most recent
            // send, not from the ping it answers.
            _stopwatch.Reset();
            _stopwatch.Start();
            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", "ping", "response", "1");
            serverConnection.SendMessage(message, new TalkWithServer.Response(PingResponse), false, null, null);
        }

        private void PingResponse(byte[] body, object unused)
        {
            // A null body is ignored and does not move the deadline, so repeated failures lead to
            // a soft reset.
            if (body != null)
            {
                _stopwatch.Stop();
                // Half the round trip is used as the one-way estimate; for example, 80 ms round
                // trip gives 40 ms.
                TimeSpan oneWay = TimeSpan.FromTicks(_stopwatch.Elapsed.Ticks / 2);
                ResetCutOffTime();
                _connectionLifeCycle.SetStatus("Working:  " + ServerFormats.Now.ToString(), false);
                PingUpdate handler = PingUpdate;
                if (handler != null)
                {
                    try
                    {
                        handler(oneWay);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            // Only a full connection is pinged. The connection is stored, the deadline is reset
            // and the first ping is sent at once.
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full)
                return;
            _serverConnection = serverConnection;
            ResetCutOffTime();
            SendNow();
        }

        private void OnTimer(ConnectionLifeCycle sender)
        {
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full)
                return;
            DateTime now = DateTime.Now;
            // After a soft reset the deadline is pushed forward, so the next tick does not reset
            // again straight away.
            if (now >= _cutOffTime)
            {
                _connectionLifeCycle.SoftReset();
                ResetCutOffTime();
                return;
            }
            // Pings are paced by the timer ticks, so the actual gap is at least five seconds and
            // depends on how often OnTimer fires.
            if (now >= _nextSendTime)
                SendNow();
        }

        private Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Hooks the lifecycle events and sets an initial deadline. _nextSendTime starts at its
        /// default minimum value, so the first tick of a full connection sends a ping if OnConnect
        /// has not already.
        /// </summary>
        internal PingManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += OnConnect;
            _connectionLifeCycle.OnTimer += OnTimer;
            ResetCutOffTime();
        }
    }
}
