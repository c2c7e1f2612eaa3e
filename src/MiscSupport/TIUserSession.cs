namespace CyleNia.MiscSupport
{
    /// <summary>
    /// The credentials and connection type of the current session, shared by every part of the
    /// program.
    /// </summary>
    public static class TIUserSession
    {
        public static string UserName { get; set; }
        public static string Password { get; set; }

        /// <summary>Never null.</summary>
        public static string ConnectionType
        {
            get { return _connectionType; }
            set { _connectionType = value ?? ""; }
        }
        private static string _connectionType = "";
    }
}
