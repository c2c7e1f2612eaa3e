using System;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Similar to TalkWithServer.  Written mostly to keep that class from getting too big.
    /// 
    /// This worked on the old alerts grid, and Excel.  Does not support the new streaming alerts here.  
    /// It runs in an unusually high number of environments, and probably cannot be deprecated at this
    /// time.  But I would never use this again for anything new.  
    /// </summary>
    internal class ConnectionLifeCycle : ConnectionBase, TalkWithServer.IListener, IDisposable
    {
        /// <summary>
        /// General information on the state of the connection.
        /// </summary>
        public volatile ConnectionStatus Status = ConnectionStatus.None;

        /// <summary>
        /// Is the server alive?  Is the server actively misbehaving?
        /// Has the user logged-in only once, several times, too often?
        /// There were many messages in the prior implementation that do
        /// not exist in this one.  At some point I would like to revive
        /// them all.
        /// </summary>
        public event ConnectionStatusUpdate ConnectionStatusUpdate;

        /// <summary>
        /// Provide feedback whether symbols, colors, or other data has
        /// been successfully received from the server. 
        /// </summary>
        public event Preview Preview;

        /// <summary>
        /// Provide the API socket, after connecting to the server.  
        /// 
        /// Never null.
        /// </summary>        
        public IConnectionFactory ConnectionFactory
        {
            get { return _connectionFactory; }
            set
            {
                if (_connectionFactory != value)
                {
                    _connectionFactory = value;
                    // This runs only when the factory actually changes. It drops the current
                    // connection, and the timer thread builds a new one from the new factory on a
                    // later pass, but only while Status is Full.
                    SoftReset();
                }
            }
        }
        private volatile IConnectionFactory _connectionFactory;

        /// <summary>
        /// The current connection to the server, if any.
        /// </summary>
        private TalkWithServer _serverConnection;

        /// <summary>
        /// Called as soon as a socket is available for other users.
        /// No guarantees that the socket will remain open.
        ///  
        /// Will not be called if connected and all available sockets were claimed by
        /// other object before the event could fire. 
        /// 
        /// Can be invoked more than once if you keep the reference and request a
        /// new max time. 
        /// 
        /// Never invoked with a null socket.
        /// </summary>
        public event ConnectionCallback OnConnection;

        /// <summary>
        /// The status in which the lifecycle keeps a live connection to the server.
        /// </summary>
        public const ConnectionStatus LIVE_STATUS = ConnectionStatus.Full;


        /// <summary>
        /// Create a TalkWithServer/TalkWithServerGrid (non-Streaming Alerts) if one does not
        /// already exist.
        /// 
        /// This does not wait for the Login/Ping/TalkWtihServer to finish.
        /// </summary>
        private void VerifyServerConnection()
        {
            // The new connection is created under the lock, but OnConnection is raised after the
            // lock is released. Listeners such as HistoryManager take their own lock in the
            // handler, so they never run while _mutex is held.
            bool freshConnection = false;
            TalkWithServer serverConnection = null;
            lock (_mutex)
            {
                if (null == _serverConnection ||
                    TalkWithServer.Status.Dead == _serverConnection.GetStatus())
                {
                    freshConnection = true;
                    // Only one caller can get here for a given dead or missing connection. Any
                    // other caller waits on the lock and then takes the else branch.
                    _serverConnection = new TalkWithServer(_connectionFactory, this);
                    serverConnection = _serverConnection;
                    _serverConnection.Connect();
                }
                else
                {
                    serverConnection = _serverConnection;
                }
            }
            if (freshConnection)
            {
                var onConnection = OnConnection;
                if (null != onConnection)
                {
                    onConnection(this, serverConnection);
                }
            }
        }

        /// <summary>
        /// Disconnect the current server connection, if there is one.
        /// </summary>
        public void SoftReset()
        {
            // The field stays set after Disconnect. VerifyServerConnection replaces it only once
            // its status reports Dead.
            if (null != _serverConnection)
            {
                _serverConnection.Disconnect();
            }
        }

        /// <summary>
        /// Notify the client that there is a system wide status change.  In order to connect to the
        /// server it is not necessary to receive these messages.
        /// </summary>
        public void SetStatus(string statusMessage, bool error = false)
        {
            var args = new ConnectionStatusCallbackArgs();
            args.message = statusMessage;
            args.isServerDisconnect = error;
            var listener = ConnectionStatusUpdate;
            if (null != listener)
            {
                // Listener exceptions are swallowed. This method is called from the timer thread
                // and from TalkWithServer callbacks, and neither should be stopped by a
                // subscriber.
                try
                {
                    listener(this, args);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Run the callback once every second.
        /// </summary>
        public event Callback OnTimer;

        /// <summary>
        /// Protects the server connection.
        /// </summary>
        private object _mutex = new object();

        /// <summary>
        /// Set this to true to exit the thread. 
        /// </summary>
        private volatile bool _endThread = false;

        /// <summary>
        /// Reconnect backoff: the attempt count, when the next connection may start, and when the
        /// current one started.
        /// </summary>
        private int _reconnectAttempt;
        private DateTime _reconnectAt = DateTime.MinValue;
        private DateTime _connectedAt;
        private readonly Random _random = new Random();

        /// <summary>
        /// This thread executes roughly once a second. 
        /// </summary>
        private void DoTimerThread()
        {
            while (!_endThread)
            {
                // None moves to Limited exactly once and drops any connection. Limited never
                // reconnects. Full reconnects whenever the connection is missing or dead.
                switch (Status)
                {
                    case ConnectionStatus.None:
                        Status = ConnectionStatus.Limited;
                        SoftReset();
                        break;
                    case ConnectionStatus.Full:
                        if ((null == _serverConnection) ||
                            (TalkWithServer.Status.Dead == _serverConnection.GetStatus()))
                        {
                            // After a connection dies, wait ReconnectBackoff.Delay before the next one;
                            // attempts count from the last connection that lasted past MaxDelay.
                            if (null != _serverConnection && DateTime.MinValue == _reconnectAt)
                            {
                                if (DateTime.Now - _connectedAt > ReconnectBackoff.MaxDelay)
                                    _reconnectAttempt = 0;
                                _reconnectAt = DateTime.Now + ReconnectBackoff.Delay(_reconnectAttempt++, _random.NextDouble());
                            }
                            if (DateTime.Now >= _reconnectAt)
                            {
                                _reconnectAt = DateTime.MinValue;
                                _connectedAt = DateTime.Now;
                                // VerifyServerConnection checks the condition again under its lock, so
                                // this unlocked test only avoids taking the lock on every pass.
                                VerifyServerConnection();
                            }
                        }
                        break;
                }
                var listener = OnTimer;
                if (null != listener)
                {
                    listener(this);
                }
                // Waits at most 501 ms, so OnTimer fires about twice a second unless WakeUpSoon
                // cuts the wait short.
                _wakeUp.WaitOne(501);
            }
            // The connection is released on the timer thread itself, after the final pass.
            if (null != _serverConnection)
            {
                _serverConnection.Disconnect();
            }
        }

        /// <summary>
        /// Set this to wake up the timer thread instead of waiting the full second.
        /// </summary>
        private readonly AutoResetEvent _wakeUp = new AutoResetEvent(false);

        /// <summary>
        /// Let the timer thread have one imediate turn. 
        /// </summary>
        public void WakeUpSoon()
        {
            // AutoResetEvent: several Set calls before the next wait collapse into one early pass.
            _wakeUp.Set();
        }

        void TalkWithServer.IListener.OnDisconnected(string errorMessage)
        {
            SetStatus(errorMessage, true);
        }

        void TalkWithServer.IListener.OnAutoRetry(string errorMessage)
        {
            
        }

        void TalkWithServer.IListener.OnMessagePreview(TalkWithServer.PreviewArgs origArgs)
        {
            var callback = Preview;
            if (null != callback)
            {
                try
                {
                    // Every field of the struct must be assigned on both branches before it can be
                    // passed to the callback. A null body is reported as goodMessage false.
                    PreviewArgs args;
                    if (null != origArgs.body)
                    {
                        args.goodMessage = true;
                        args.messageBody = origArgs.body;
                    }
                    else
                    {
                        args.goodMessage = false;
                        args.messageBody = null;
                    }
                    args.originalTimestamp = origArgs.originalTimestamp;
                    args.originalRequest = origArgs.originalRequest;
                    callback(this, args);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Callback used for OnTimer.
        /// </summary>
        public delegate void Callback(ConnectionLifeCycle source);

        /// <summary>
        /// Call used for OnConnection.
        /// </summary>
        public delegate void ConnectionCallback(ConnectionLifeCycle source, TalkWithServer serverConnection);

        /// <summary>
        /// Connection status.
        /// </summary>
        public enum ConnectionStatus
        {
            /// <summary>
            /// Full connection. Everything is OK.
            /// </summary>
            Full,
            /// <summary>
            /// Small footprint.
            /// Such as Excel without live functionality.
            /// </summary>
            Limited,
            /// <summary>
            /// Either not working or soon not to be working.  Do not reconnect. 
            /// </summary>
            None,
        }

        ~ConnectionLifeCycle()
        {
            Dispose();
        }

        public void Dispose()
        {
            // The flag is set before the wake-up, so the thread sees it as soon as its wait ends
            // and exits without waiting out another 501 ms.
            _endThread = true;
            WakeUpSoon();
        }

        public ConnectionLifeCycle()
        {
            // This is a background thread, so it does not keep the process alive. It starts with
            // Status None, and its first pass moves to Limited.
            new Thread(DoTimerThread) { IsBackground = true }.Start();
        }

    }
}
