using System;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// An IConnectionMaster is the whole world.  My example clients are small.
    /// Often even just two classes.  One each for UI, or Excel, or what ever
    /// platform they are currently on, and another for the api itself.  Many
    /// of my clients need to use several pieces of the api.
    /// 
    /// How does the UI class get the IAlertsManager from the next class?  That's
    /// what I need the ConnectionMaster class to help me with.
    /// </summary>
    ///
    public class ConnectionMaster : IConnectionMaster, IDisposable
    {
        
        private ConnectionLifeCycle _connectionLifeCycle;
        public ILoginManager LoginManager { get; private set; }
        public PingManager PingManager { get; private set; }
        public ISendManager SendManager { get; private set; }
        public CommandHeartBeat HeartBeat { get; private set; }
        public ListManager ListManager { get; private set; }
        public StreamingAlertsManager StreamingAlertsManager { get; private set; }

        /// <summary>
        /// Use this to get historical alerts.
        /// </summary>
        public HistoryManager HistoryManager { get; private set; }
        public TopListManager TopListManager { get; private set; }
        public ISymbolDetailsCacheManager SymbolDetailsCacheManager { get; private set; }
        public OddsMakerManager OddsMakerManager { get; private set; }
        public MoneyMachineManager MoneyMachineManager { get; private set; }
        public ImageCacheManager ImageCacheManager { get; private set; }
        public CompanyProfileManager CompanyProfileManager { get; private set; }
        /// <summary>
        /// Get data on insider transactions. 
        /// </summary>
        public InsidersManager InsidersManager { get; private set; }

        /// <summary>
        /// The lifecycle object is exposed only through its base type. Its events and status stay
        /// internal to this assembly.
        /// </summary>
        public ConnectionBase ConnectionBase
        {
            get { return _connectionLifeCycle; }
        }

        public TraditionalAlertsManager TraditionalAlertsManager { get; private set; }

        /// <summary>
        /// Construction order matters. SendManager needs LoginManager, HeartBeat needs SendManager,
        /// and the managers given _connectionLifeCycle subscribe to its events here, so they
        /// receive every OnConnection.
        /// </summary>
        public ConnectionMaster()
        {
            _connectionLifeCycle = new ConnectionLifeCycle();
            LoginManager = new LoginManager(_connectionLifeCycle);
            PingManager = new PingManager(_connectionLifeCycle);
            SendManager = new SendManager(_connectionLifeCycle, LoginManager);
            HeartBeat = new CommandHeartBeat(SendManager, CommandHeartBeat.DefaultIntervalSeconds);
            ListManager = new ListManager(_connectionLifeCycle, SendManager);
            StreamingAlertsManager = new StreamingAlertsManager(_connectionLifeCycle, SendManager);
            HistoryManager = new HistoryManager(_connectionLifeCycle);
            TopListManager = new TopListManager(_connectionLifeCycle);
            MoneyMachineManager = new MoneyMachineManager(_connectionLifeCycle, SendManager);
            SymbolDetailsCacheManager = new SymbolDetailsCacheManager(SendManager);
            OddsMakerManager = new OddsMakerManager(SendManager);
            ImageCacheManager = new ImageCacheManager(SendManager);
            CompanyProfileManager = new CompanyProfileManager(SendManager);
            InsidersManager = new InsidersManager(SendManager);
            TraditionalAlertsManager = new TraditionalAlertsManager(SendManager);
            // Only the first instance ever created is recorded. Later instances never replace it,
            // and the exchange is atomic across threads.
            Interlocked.CompareExchange(ref _first, this, null);
        }

        /// <summary>
        /// Only the heart beat and the lifecycle thread are shut down here. The other managers hold
        /// no disposable resources of their own in this class.
        /// </summary>
        public void Dispose()
        {
            if (null != HeartBeat) HeartBeat.Dispose();
            if (null != _connectionLifeCycle) _connectionLifeCycle.Dispose();
        }

        ~ConnectionMaster()
        {
            Dispose();
        }

        /// <summary>
        /// Find any ConnectionMaster object we've made. 
        /// 
        /// This is probably never really necessary, since we normally know 
        /// directly what ConnectionMaster object we are using. 
        /// 
        /// Returns null if no one has created a ConnectionMaster yet.
        /// </summary>
        public static IConnectionMaster First { get { return _first; } }
        /// <summary>
        /// The static reference keeps the first instance reachable for the life of the process, so
        /// its finalizer does not run before then.
        /// </summary>
        private static IConnectionMaster _first = null;
    }
}
