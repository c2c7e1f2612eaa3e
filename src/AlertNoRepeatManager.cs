/*
 * Wraps one streaming alerts feed and one history feed from the connection master and re-raises
 * their events, dropping rows that repeat a symbol too soon. Both feeds pass through ProcessData
 * and share one table of the last accepted alert time per symbol, so an alert seen in history can
 * suppress a live one and the reverse. Nothing runs until the caller starts each feed. The
 * unsubscribe methods stop feeds and detach this object's handlers.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class AlertNoRepeatManager
    {
        private readonly IConnectionMaster _connectionMaster;

        private readonly StreamingAlertsManagerNoRepeatSettings _settings;
        
        private readonly StreamingAlerts _streamingAlerts;
        private readonly History _streamingAlertsHistory;

        public event StreamingAlertsData StreamingAlertsData;
         public event StreamingAlertsConfig StreamingAlertsConfig;
        public event HistoryData HistoryData;
        public event HistoryStatus HistoryStatus;

        /// <summary>
        /// Last accepted alert time for each symbol; suppressed alerts never update it, and entries
        /// are replaced but never dropped.
        /// </summary>
        private Dictionary<string, DateTime> _symbolDelayTable = new Dictionary<string, DateTime>();

        /// <summary>
        /// Handlers are attached here, but neither feed is started; StartStreamingAlerts and
        /// StartStreamingAlertsHistory do that.
        /// </summary>
        public AlertNoRepeatManager(IConnectionMaster connectionMaster, StreamingAlertsManagerNoRepeatSettings settings)
        {
            _connectionMaster = connectionMaster;
            _settings = settings;

            _streamingAlerts = _connectionMaster.StreamingAlertsManager.GetAlerts(settings.StreamingAlertConfig, false);
            _streamingAlertsHistory = _connectionMaster.HistoryManager.GetHistory(settings.StreamingAlertHistory);

            _streamingAlerts.StreamingAlertsData += OnStreamingAlertsData;
            _streamingAlerts.StreamingAlertsConfig += OnStreamingAlertsConfig;

            _streamingAlertsHistory.HistoryData += OnStreamingAlertHistoryData;
            _streamingAlertsHistory.HistoryStatus += OnStreamingAlertHistoryStatus;
        }

        /// <summary>
        /// Stops both feeds, then detaches the handlers so later events from either feed no longer
        /// reach this object.
        /// </summary>
        public void UnsubscribedAll()
        {
            StopStreamingAlertsHistory();
            StopStreamingAlerts();

            _streamingAlerts.StreamingAlertsData -= OnStreamingAlertsData;
            _streamingAlerts.StreamingAlertsConfig -= OnStreamingAlertsConfig;

            _streamingAlertsHistory.HistoryData -= OnStreamingAlertHistoryData;
            _streamingAlertsHistory.HistoryStatus -= OnStreamingAlertHistoryStatus;
        }

        public void UnsubscribeStreamingAlert()
        {
            _streamingAlerts.StreamingAlertsData -= OnStreamingAlertsData;
            _streamingAlerts.StreamingAlertsConfig -= OnStreamingAlertsConfig;

            StopStreamingAlerts();
        }

        public void UnsubscribeHistory()
        {
            _streamingAlertsHistory.HistoryData -= OnStreamingAlertHistoryData;
            _streamingAlertsHistory.HistoryStatus -= OnStreamingAlertHistoryStatus;

            StopStreamingAlertsHistory();
        }

        /// <summary>
        /// A batch whose rows are all filtered out raises nothing, not an empty list.
        /// </summary>
        private void OnStreamingAlertsData(List<RowData> data, StreamingAlerts sender)
        {
            var filteredData = ProcessData(data);
            if (filteredData.Count == 0) return;

            if (StreamingAlertsData != null)
            {
                StreamingAlertsData(filteredData, sender);
            }
        }

        private void OnStreamingAlertsConfig(StreamingAlerts source)
        {
            if (StreamingAlertsConfig != null)
            {
                StreamingAlertsConfig(source);
            }
        }

        private void OnStreamingAlertHistoryData(List<RowData> data, History sender)
        {
            var filteredData = ProcessData(data);
            if (filteredData.Count == 0) return;

            if (HistoryData != null)
            {
                HistoryData(filteredData, sender);
            }
        }

        private void OnStreamingAlertHistoryStatus(History sender)
        {
            if (HistoryStatus != null)
            {
                HistoryStatus(sender);
            }
        }

        /// <summary>
        /// If a row throws, that row is dropped and the rest of the batch is still processed.
        /// </summary>
        private List<RowData> ProcessData(List<RowData> rowData)
        {
            var data = new List<RowData>();

            foreach (var row in rowData)
            {
                try
                {
                    if (!IsNoRepeat(row))
                    {
                        data.Add(row);
                    }
                }
                catch 
                {
                    //ignored    
                }
            }

            return data;
        }

        /// <summary>
        /// Returns true for a row to drop. With RepeatInterval 5, a symbol's first alert at minute
        /// 0 passes and is recorded; one at minute 3 is dropped; one at minute 5 passes and becomes
        /// the new reference.
        /// </summary>
        private bool IsNoRepeat(RowData rowData)
        {
            if (!NoRepeatEnabled())
                return false;

            var symbol = CommonAlertFields.GetSymbol(rowData);
            // An alert with no time throws here, which drops that row.
            var currentAlertTime = CommonAlertFields.GetTime(rowData).Value;

            if (!_symbolDelayTable.ContainsKey(symbol))
            {
                _symbolDelayTable.Add(symbol, currentAlertTime);
            }
            else
            {
                // An interval of 0 drops every alert for a symbol after its first.
                if (_settings.RepeatInterval == 0) return true;

                var previousAlertTime = _symbolDelayTable[symbol];

                // Minutes are truncated to an int before comparing, so a gap of 4.9 minutes counts
                // as 4; Math.Abs lets an alert earlier than the stored time be measured by its
                // distance too.
                if (Math.Abs((int)currentAlertTime.Subtract(previousAlertTime).TotalMinutes) >= _settings.RepeatInterval)
                {
                    _symbolDelayTable.Remove(symbol);
                    _symbolDelayTable.Add(symbol, currentAlertTime);
                }
                else
                {
                    // Dropped alerts leave the stored time alone, so the interval always runs from
                    // the last accepted alert.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only call when this app is active.
        /// </summary>
        public void StartStreamingAlertsHistory()
        {
            //no need to download a year of data if you never log in again.
            if (_connectionMaster.LoginManager.IsDemo) return;

            _streamingAlertsHistory.Start();
        }

        /// <summary>
        /// Only call it this app is active.
        /// </summary>
        public void StartStreamingAlerts()
        {
            _streamingAlerts.Start();
        }

        /// <summary>
        /// Stop the history.  Generally call on shutdown.
        /// </summary>
        public void StopStreamingAlertsHistory()
        {
            _streamingAlertsHistory.Stop();
        }

        /// <summary>
        /// Stop the streaming alerts.  Generally call when we lose main focus..
        /// </summary>
        public void StopStreamingAlerts()
        {
            _streamingAlerts.Stop();
        }

        /// <summary>
        /// With null settings or the flag off, every row passes through.
        /// </summary>
        private bool NoRepeatEnabled()
        {
            return _settings != null && _settings.NoRepeatEnabled;
        }
    }

    /// <summary>
    /// Settings for AlertNoRepeatManager; RepeatInterval is in whole minutes, since it is compared
    /// against TotalMinutes.
    /// </summary>
    public class StreamingAlertsManagerNoRepeatSettings
    {
        public HistoryRequest StreamingAlertHistory { get; set; }
        public string StreamingAlertConfig { get; set; }
        public bool NoRepeatEnabled { get; set; }
        public int RepeatInterval { get; set; }
    }
}
