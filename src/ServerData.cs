/*
 * Declares types shared across the program: interfaces for history, AI, journal and connection
 * data, the delegates their events use, and enums and structs for account status, history
 * requests, chart timeframes and similar values. None of these types carries logic beyond its
 * fields and constants.
 */
using System.Collections.Generic;
using System.Xml;
using System;
using CyleNia.ServerConnection;
using CyleNia.MiscSupport;
using CyleNia.XML;
using System.Xml.XPath;
using CyleNia.ZenbeLio.Configuration;
using System.Security.Policy;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// The events report new rows and status changes, and HistoryDisposition exposes the current
    /// state. Config, WindowName and Columns describe what is being fetched.
    /// </summary>
    public interface History
    {
        event HistoryData HistoryData;
        event HistoryStatus HistoryStatus;
        HistoryDisposition HistoryDisposition { get; }
        bool CanStart();
        void Start();
        void Stop();
        string Config { get;  }
        string WindowName { get;  }
        IList<ColumnInfo> Columns { get; }
    }
    public delegate void HistoryStatus(History sender);
    /// <summary>
    /// Passes a batch of rows along with the History that produced them.
    /// </summary>
    public delegate void HistoryData(List<RowData> alerts, History sender);

    public delegate void MarketSnapshotReceived(MarketSnapshotPayload payload);

    /// <summary>
    /// Events deliver AI strategies, updates and segment lists; the methods ask for them and start
    /// or stop update subscriptions.
    /// </summary>
    public interface IAiData
    {
        event AiStrategiesReceivedHandler AiStrategiesReceived;
        event AiRefreshReceivedHandler AiRefreshReceived;
        event AiUpdateReceivedHandler AiUpdateReceived;
        event AiSegmentsReceivedHandler AiSegmentsReceived;
        event AiUpdateIfHistoricdHandler AiUpdateIfHistoric;

        string CurrentSegment();

        void ResendLastUpdate();
        void ReloadIfHistorical();

        void RequestSegments();
        void SubscribeToUpdates(string code);
        void UnsubscribeToUpdates();
        void RequestStrategies(string code);
    }

    public interface IAiLongTermData
    {
        event AiLongTermUpdateReceivedHandler AiLongTermUpdateReceived;
        void SubscribeToUpdates();
        void UnsubscribeToUpdates();
    }

    public delegate void AiLongTermUpdateReceivedHandler(IAiLongTermData sender, string csv, string windowId);
    public delegate void AiUpdateIfHistoricdHandler();
    public delegate void AiStrategiesReceivedHandler(IAiData sender, string xml, string segment, string windowId);
    /// <summary>
    /// The update arrives as CSV text, together with an epoch number, the segment name and a window
    /// id.
    /// </summary>
    public delegate void AiUpdateReceivedHandler(IAiData sender, string csv, int epoch, string segment, string windowId);
    public delegate void AiSegmentsReceivedHandler(List<AiSegment> segments);
    public delegate void AiRefreshReceivedHandler();

    public interface IJournalData
    {
        event JournalUpdateReceivedHandler JournalUpdateReceived;
        event JournalAccountsReceivedHandler JournalAccountsReceived;
        void SubscribeToUpdates(string account, DateTime month);
        void UnsubscribeToUpdates();

        void RequestAccounts();
    }

    /// <summary>
    /// The response is passed on as an XmlNode together with the account, window id and update
    /// type.
    /// </summary>
    public delegate void JournalUpdateReceivedHandler(IJournalData sender, XmlNode response, int epoch, string account, string windowId, string updateType);
    public delegate void JournalAccountsReceivedHandler(List<string> accounts, string windowId);

    public enum AccountStatus
    {
        Waiting,
        Good,
        AnotherUser,
        BadUserName,
        BadPassword,
        RequirePayment,
        /// <summary>
        /// This is what you get when you log in, and you have a valid account, but your test drive has not started yet.
        /// </summary>
        FutureTestDrive
    }
    /// <summary>
    /// Raised with the LoginManager as source and an AccountStatusArgs payload.
    /// </summary>
    public delegate void AccountStatusUpdate(LoginManager source, AccountStatusArgs args);

    /// <summary>
    /// nextPayment and testDriveStartDate are nullable, so either one can be absent.
    /// </summary>
    public struct AccountStatusArgs
    {
        public AccountStatus accountStatus;
        public DateTime? nextPayment;
        public int oddsmakerAvailable;
        public int userId;
        public DateTime? testDriveStartDate;
    }

    public interface ConnectionBase
    {
        CyleNia.ServerConnection.IConnectionFactory ConnectionFactory { get; set; }
        event ConnectionStatusUpdate ConnectionStatusUpdate;
        event Preview Preview;
    }

    public struct ConnectionStatusCallbackArgs
    {
        public string message;
        /// <summary>
        /// Marks whether the status change came from a server-side disconnect.
        /// </summary>
        public bool isServerDisconnect;
    }
    public delegate void ConnectionStatusUpdate(ConnectionBase source, ConnectionStatusCallbackArgs args);

    public enum ExitConditionType
    {
        None, Alert, TrailingBars, TrailingPercent
    }

    public enum DataGridFillMode
    {
        SETCOLUMNSEVENLY = 0
    }

    /// <summary>
    /// The nullable fields can each be left unset. DEFAULT_COUNT is a const, so it belongs to the
    /// type and takes no room in each value.
    /// </summary>
    public struct HistoryRequest
    {
        public string Config;
        public DateTime? StartTime;
        public DateTime? EndTime;
        public int? MaxCount;
        public const int DEFAULT_COUNT = 1000;
    }

    public enum HistoryDisposition
    {
        NotSent,
        Working,
        MoreAvailable,
        Done
    }

    public enum AlertColorType
    {
        Unknown,
        Bullish,
        Bearish,
        Neutral
    }

    public enum ChartTimeframe
    {
        OneMinute,
        TwoMinute,
        ThreeMinute,
        FiveMinute,
        TenMinute,
        FifteenMinute,
        ThirtyMinute,
        SixtyMinute,
        Daily,
        Weekly,
        Monthly,
    }

    /// <summary>
    /// A picked histogram value together with how many entries lie below it and how many above it.
    /// </summary>
    public struct HistogramSelection
    {
        public double value;
        public int cumulativeLessCount;
        public int cumulativeMoreCount;
    }

    public enum HolidayCountry
    {
        US,
        Canada,
    }

    public delegate void InsidersReceived(List<InsiderTrade> trades);
    public delegate void GeneralInfoReceived(GeneralInfo sender);
    public delegate void NewsReceived(NewsManager.NewsItemsResponseModel newsResponse);
    public delegate void CachedImageAvailable();
    public delegate void HolidaysReceivedHandler(List<Holiday> holidays);
}
