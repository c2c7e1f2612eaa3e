using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Log into the server (as a real user, not a guest).  Keep track of the account status.  Also keep track
    /// of the username and password (if any) that were used to login.
    /// 
    /// Please keep this file under 2000 lines!
    /// If this file gets too long, move stuff into ConnectionLifeCycle.  ConnectionLifeCycle was designed to
    /// be fairly general.  Specifically, it was designed to be easy to switch between this class and GuestLoginManager
    /// and to never let one interfere with the other.
    /// </summary>
    public class LoginManager : ILoginManager
    {
        /// <summary>
        /// The vendor id always starts with this assembly's version, so the server sees which
        /// client build logged in even when no vendor id is set.
        /// </summary>
        private static readonly string BASE_VENDOR_ID = "C# " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// A special user ID that just logs in and sends us random data for as long as we care to listen.
        /// This is a "limited" or "edu" account in many ways.
        /// </summary>
        public const string DEMO_USER_NAME = "DEMO";

        public bool IsDemo
        {
            get
            {
                // Plain ordinal compare, so only the exact upper-case name counts as the demo
                // account.
                return Username == DEMO_USER_NAME;
            }
        }

        public void LogInAsDemo()
        {
            // Goes through the Username setter, so this also resets the account status to Waiting
            // and forces a hard reset.
            Username = DEMO_USER_NAME;
        }

        string _sequence;
        AccountStatus _accountStatus;
        DateTime? _nextPayment;
        int _oddsMakerAvailable;
        /// <summary>
        /// Volatile because these are read from connection callbacks while the UI thread may be
        /// changing them.
        /// </summary>
        volatile string _username;
        volatile string _password = "";
        volatile string _vendorId = "";

        TalkWithServer _serverConnection;
        ConnectionLifeCycle _connectionLifeCycle;

        internal LoginManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            // Subscribed for the lifetime of this object; nothing here unsubscribes, so the
            // lifecycle keeps this manager alive.
            _connectionLifeCycle.OnConnection += OnConnect;
        }

        private string _loginType = LOGIN_TYPE_CSHARP_LIVE;
        public static readonly string LOGIN_TYPE_TEST = "test";
        public static readonly string LOGIN_TYPE_CSHARP_LIVE = "ST";

        public AccountStatus AccountStatus
        {
            get
            {
                return _accountStatus;
            }
        }

        /// <summary>
        /// If (true) then try the new login.
        /// If (false), then try the old login.
        /// 
        /// You may change this any time. Setting a changed value to this will cause the system to
        /// reset the connection entirely.
        /// </summary>
        public bool UseSpecialLogin
        {
            get
            {
                return _useSpecialLogin;
            }
            set
            {
                if (_useSpecialLogin != value)
                {
                    _useSpecialLogin = value;
                    // Only a real change resets, so setting the same value repeatedly does not
                    // drop the connection.
                    HardReset();
                }
            }
        }

        public event AccountStatusUpdate AccountStatusUpdate;
        public event UserNotificationsUpdate UserNotificationsUpdate;

        /// <summary>
        /// Cause the server to get the latest sequence number and/or force a new connection to the server.
        /// </summary>
        public void HardReset()
        {
            // Clearing the sequence makes the next login ask the server for a fresh one instead of
            // resuming.
            _sequence = null;
            // With no username or password there is nothing to log in with, so the lifecycle is
            // told to stay disconnected. An empty password still counts as present.
            if (null == _username || null == _password)
            {
                _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.None;
            }
            else
            {
                _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.Full;
            }
            // The status must be set before the reset so the new connection opens in the right
            // mode.
            _connectionLifeCycle.SoftReset();
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    // Mirrored into the session so other parts of the program see the same
                    // credentials.
                    TIUserSession.UserName = _username;
                    // Status goes back to Waiting until the server answers the new login.
                    _accountStatus = AccountStatus.Waiting;
                    HardReset();
                }
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    TIUserSession.Password = _password;
                    _accountStatus = AccountStatus.Waiting;
                    HardReset();
                }
            }
        }

        public string VendorId
        {
            get { return _vendorId; }
            set
            {
                if (_vendorId != value)
                {
                    _vendorId = value;
                    // Only a soft reset: the vendor id is sent with each login, so the sequence
                    // number can be kept.
                    _connectionLifeCycle.SoftReset();
                }
            }
        }


        public void LogOut()
        {
            // Each setter forces its own hard reset; after the second one both fields are null and
            // the status is None.
            Username = null;
            Password = null;
        }

        void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            // Connections opened for other purposes, such as guest access, are ignored here.
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full)
                return;
            _serverConnection = serverConnection;

            if (_useSpecialLogin) {
                // must to this specific login method if _useSpecialLogin is on
                SendSpecialLoginMessage();
            }
            else 
            {
                SendNormalLoginMessage();
            }
				
        }

        private void SendNormalLoginMessage() 
        {
            var vendorId = _vendorId;
            if (vendorId == "" || vendorId == null) {
                vendorId = BASE_VENDOR_ID;
            } else {
                vendorId = BASE_VENDOR_ID + ": " + _vendorId;
            }

            _serverConnection.SendMessage(
                                   TalkWithServer.CreateMessage(
                                       "command", "login",
                                       "username", _username,
                                       "password", _password,
                                       "vendor_id", vendorId,
                                       "unique_id", "C#", // Ideally, this would be unique per machine. For now, we just send the same thing for everyone.
                                       "sequence", _sequence),

                                   AccountStatusResponse,
                                    true);
        }

        /// <summary>
        /// Listeners are only called when status, next payment or the OddsMaker value changes. The
        /// test drive date and user id do not count toward that check.
        /// </summary>
        void SetAccountStatus(AccountStatus newDisposition,
            DateTime? newNextPayment = null, int newOddsMaker = 0, DateTime? testDriveStartDate = null, int userId = 0)
        {
            if (newDisposition != _accountStatus ||
                    newNextPayment != _nextPayment ||
                    newOddsMaker != _oddsMakerAvailable)
            {
                _accountStatus = newDisposition;
                _nextPayment = newNextPayment;
                _oddsMakerAvailable = newOddsMaker;
                // Copied to a local so a listener removed on another thread between the check and
                // the call does not cause a null call.
                AccountStatusUpdate temp = AccountStatusUpdate;
                if (null != temp)
                {
                    try
                    {
                        AccountStatusArgs args;
                        args.accountStatus = _accountStatus;
                        args.nextPayment = _nextPayment;
                        args.oddsmakerAvailable = _oddsMakerAvailable;
                        args.testDriveStartDate = testDriveStartDate;
                        args.userId = userId;
                        temp(this, args);
                    }
                    catch
                    {
                        // The code should still work without the GUI part.  
                        // You can do a full days worth of data work without making the data window visible.
                    }
                }
            }
        }

        void CheckAccountStatus(XmlNode root)
        {
            XmlNode response = XmlHelper.Node(root, 0);
            XmlNode node = XmlHelper.Node(response, "ACCOUNT_STATUS");
            XmlNode status = XmlHelper.Node(response, "STATUS");
            if (null == node)
                return;
            DateTime? newNextPayment = null;
            {
                // Zero or a missing value means there is no next payment date.
                int value = XmlHelper.Property(node, "NEXT_PAYMENT", 0);
                if (0 < value)
                    newNextPayment = ServerFormats.FromTimeT(value);
            }
            int newOddsMaker = XmlHelper.Property(node, "ODDSMAKER", 0);
            int user_id = XmlHelper.Property(node, "USER_ID", 0);
            string state = XmlHelper.Property(node, "STATE");
            DateTime? testDriveStartDate = null;
            if (true)
            {
                int value = XmlHelper.Property(node, "TEST_DRIVE_START_DATE", 0);
                if (0 < value)
                    testDriveStartDate = ServerFormats.FromTimeT(value);
            }
            // Unknown states leave the status unchanged.
            switch (state)
            {
                case "bad username":
                    SetAccountStatus(AccountStatus.BadUserName);
                    break;
                case "bad password":
                    SetAccountStatus(AccountStatus.BadPassword);
                    break;
                case "require payment":
                    SetAccountStatus(AccountStatus.RequirePayment);
                    break;
                case "another user":
                    SetAccountStatus(AccountStatus.AnotherUser);
                    break;
                case "good":
                    SetAccountStatus(AccountStatus.Good, newNextPayment, newOddsMaker, null, user_id);
                    break;
                case "future test drive":
                    SetAccountStatus(AccountStatus.FutureTestDrive, null, 0, testDriveStartDate);
                    break;
                default:
                    break;
            }
        }

        void CheckStartupInformation(XmlNode root)
        {
            XmlNode response = XmlHelper.Node(root, 0);
            XmlNode restart = XmlHelper.Node(response, "RESTART");
            if (null == restart)
                return;
            // Keeps the old sequence if the RESTART node has no SEQUENCE.
            _sequence = XmlHelper.Property(restart, "SEQUENCE", _sequence);
        }

        void AccountStatusResponse(byte[] body, object unused)
        {
            XmlDocument xmlDocument = XmlHelper.Get(body);
            if (null == xmlDocument)
                return;
            // Order matters: status and sequence are updated before the disconnect checks below
            // can reset the connection.
            CheckAccountStatus(xmlDocument);
            CheckStartupInformation(xmlDocument);
            ProcessUserNotifications(xmlDocument);

            XmlNode root = XmlHelper.Node(xmlDocument, 0);
            XmlNode response = XmlHelper.Node(root, "STATUS");

            // DISCONNECT_FOR_GOOD wins over GRACEFUL_RESTART when both are set.
            if (XmlHelper.Property(response, "DISCONNECT_FOR_GOOD") == "1")
            {
                // None stops any further reconnect attempts until the user logs in again.
                _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.None;
                string errorMessage = XmlHelper.Property(response, "TI-ErrorMsg");
                if (errorMessage != "")
                    _connectionLifeCycle.SetStatus("Message from server:  " + errorMessage);
                else 
                    _connectionLifeCycle.SetStatus("Disconnected by server");
            }
            else if (XmlHelper.Property(response, "GRACEFUL_RESTART") == "1") {
                // let's try a sofr reset.  This will drop the current connection and open a new one, 
                // it won't clear out my sequence number, etc.
                _connectionLifeCycle.SoftReset();
            }
        }



        // Attempts to login using the new login client challenge and response scheme:
        private bool _useSpecialLogin = false;
        private string _clientChallenge;
        /// <summary>
        /// Challenge and response handshake: the client sends a random challenge, checks the
        /// server's hash of it, then answers the server's challenge.
        /// </summary>
        private void SendSpecialLoginMessage() {

            // Get random client challenge
            _clientChallenge = GenerateClientChallenge();

            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage(
				    "command", "special_login",
                    "special_username", _username,
                    "special_login_type", _loginType,
                    "client_challenge", _clientChallenge );

			_serverConnection.SendMessage( message, OnSpecialLoginResponse );
        }

        // This is the verify on the server side, they want here you'll send them some stuff to do the client verify
        private void OnSpecialLoginResponse(byte[] body, object clientId)
        {
            // A null body ends the attempt silently; no reset is done.
            if (body == null) {
                return;
            }

            try 
            {
                XmlDocument xmlDocument = XmlHelper.Get(body);
                XmlNode root = XmlHelper.Node(xmlDocument, "API");
                XmlNode response = XmlHelper.Node(root, "VERIFY");
                if (null == response) {
                    _connectionLifeCycle.SoftReset();
                    return;
                }

                string serverChallenge = XmlHelper.Property(response, "CHALLENGE");
                string serverResponse = XmlHelper.Property(response, "RESPONSE");

                // Hex case is ignored because the server may send upper-case hex.
                if (MakeServerResponse(_clientChallenge).Equals(serverResponse, StringComparison.InvariantCultureIgnoreCase)) {
                    // Response matched, so let's complete the login back to the server:
                    var clientResponse = MakeClientResponse(serverChallenge);
                    Dictionary<string, byte[]> message =
                            TalkWithServer.CreateMessage(
                                "command", "special_login_verify",
                                "response", clientResponse,
                                "vendor_id", _vendorId,
                                "sequence", _sequence);
                    _serverConnection.SendMessage(message, AccountStatusResponse, true);
                }
                else {
                    // A server that cannot prove the shared key is dropped and a new connection is
                    // tried.
                    _connectionLifeCycle.SoftReset();
                }
            }
            catch (Exception e) 
            {
                e.ToString();
                _connectionLifeCycle.SoftReset();
            }

        }

        // This takes challenge value (response) and makes and encrypted challenge value (client)
        private string MakeServerResponse(string challenge) {
            var to_server_key = GetClientToServerPassword();
            // Example: challenge "ab" gives MD5 of "toserver:ab:" followed by the client-to-server
            // key, as lower-case hex.
            string src = TO_SERVER + challenge + COLON + to_server_key;
            return GetMD5HashString(src);
        }

        // This takes the challenge value (server) and makes an encrypted challenge value (response)
        private string MakeClientResponse(string challenge) {
            var from_server_key = GetServerToClientPassword();
            string src = FROM_SERVER + challenge + COLON + from_server_key;
            return GetMD5HashString(src);
        }

        private string GetClientToServerPassword() {
            // Any login type other than these two falls back to "unknown", so the hashes can never
            // match the server's.
            if (LOGIN_TYPE_CSHARP_LIVE.Equals(_loginType)) {
                return "<LIVE_CLIENT_TO_SERVER_SECRET>";
            }
            else if (LOGIN_TYPE_TEST.Equals(_loginType)) {
                return "<TEST_CLIENT_TO_SERVER_SECRET>";
            }
            else {
                return "unknown";
            }
        }

        private string GetServerToClientPassword() {
            if (LOGIN_TYPE_CSHARP_LIVE.Equals(_loginType)) {
                return "<LIVE_SERVER_TO_CLIENT_SECRET>";
            }
            else if (LOGIN_TYPE_TEST.Equals(_loginType)) {
                return "<TEST_SERVER_TO_CLIENT_SECRET>";
            }
            else {
                return "unknown";
            }
        }

        private static readonly string TO_SERVER = "toserver:";
        private static readonly string FROM_SERVER = "fromserver:";
        private static readonly string COLON = ":";

        // creates a random client challenge, hex encoded in the same form as an md5 hash.
        private string GenerateClientChallenge() {
            // 16 random bytes give 32 hex characters, the same length as an MD5 hex digest.
            byte[] randomBytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
                rng.GetBytes(randomBytes);
            }

            StringBuilder hexBuilder = new StringBuilder();
            for (int i = 0; i < randomBytes.Length; i++) {
                hexBuilder.Append(randomBytes[i].ToString("x2"));
            }
            return hexBuilder.ToString();
        }

        private static string GetMD5HashString(string value) {
            // Returns an empty string on failure, so the comparison in the response handler fails
            // and the connection resets.
            string hashString = "";

            try {
                using (MD5 md5 = MD5.Create()) {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value));

                    StringBuilder hexBuilder = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++) {
                        hexBuilder.Append(hash[i].ToString("x2"));
                    }
                    hashString = hexBuilder.ToString();
                }
            }
            catch {
                // just drop it on the floor, there's no hash so no server response
            }

            return hashString;
        }

        /// <summary>
        /// Listeners are always called, with zero counts when the response has no MESSAGES_TO_USER
        /// node.
        /// </summary>
        private void ProcessUserNotifications(XmlNode root)
        {
            var readCount = 0;
            var unreadCount = 0;
            var requiresAcknowledgementCount = 0;

            XmlNode responseNode = XmlHelper.Node(root, 0);

            var messagesToUserNode = XmlHelper.Node(responseNode, "MESSAGES_TO_USER");
            if (messagesToUserNode != null)
            {
                readCount = XmlHelper.Property(messagesToUserNode, "read_count", 0);
                unreadCount = XmlHelper.Property(messagesToUserNode, "unread_count", 0);
                requiresAcknowledgementCount = XmlHelper.Property(messagesToUserNode, "requires_acknowledgement_count", 0);
            }

            UserNotificationsUpdate notificationsUpdateListeners = UserNotificationsUpdate;
            if (notificationsUpdateListeners != null)
            {
                try
                {
                    UserNotificationsArgs args;
                    args.readCount = readCount;
                    args.unreadCount = unreadCount;
                    args.requiresAcknowledgementCount = requiresAcknowledgementCount;
                    // Includes the user name so listeners can ignore counts meant for a previous
                    // login.
                    args.userName = _username;

                    notificationsUpdateListeners(this, args);
                }
                catch
                {
                }
            }
        }

    }
}
