using System;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Forwards saved automated-trading profile commands to the server. Replies are passed back as
    /// raw UTF-8 text, without parsing.
    /// </summary>
    public class MoneyMachineManager
    {
        private ConnectionLifeCycle _connectionLifeCycle;
        private ISendManager _sendManager;

        private TalkWithServer _serverConnection;

        /// <summary>
        /// The constructor stores the send manager, but every request below goes through the most
        /// recent server connection instead.
        /// </summary>
        internal MoneyMachineManager(ConnectionLifeCycle connectionLifeCycle, ISendManager sendManager)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _sendManager = sendManager;

            _connectionLifeCycle.OnTimer += OnTimer;
            _connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
        }

        /// <summary>
        /// Get back all the profiles that you own. The profiles will be returned as an array of JSON strings. Each profile will have 6 properties. They are as follows:
        /// * user_account_id : Foreign Key on a User Account in the system
        /// * profile_id : the MoneyMachineProfileId of the profile. This is the unique ID of the profile.
        /// * profile_name : the name of the profile
        /// * profile_description : a brief description of the contents of the profile itself
        /// * profile_default : a boolean value indicating if this is one of the defaults for your account. You can have 1 default per account
        /// * settings: a base64-encodeded json string for the profile settings.
        /// </summary>
        public void GetAllProfiles(Action<string> callback)
        {
            // The connection is only set once the lifecycle reports one; calling this before that
            // throws a NullReferenceException.
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                  "command", "money_machine_command",
                  "subcommand", "get_all_profiles"),
              this.GetAllProfilesResponse,
              false,
              callback);
        }

        private void GetAllProfilesResponse(byte[] body, object callback)
        {
            // A null body would throw here, because GetString does not accept null.
            string response = System.Text.Encoding.UTF8.GetString(body);
            ((Action<string>)callback)?.Invoke(response);
        }

        /// <summary>
        /// Get back a summary of a profile that you own. profileId is the MoneyMachineProfileId used in the settings for a given profile in the Money Machine plugin.
        /// </summary>
        public void GetProfile(String profileId, Action<string> callback)
        {
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                  "command", "money_machine_command",
                  "subcommand", "get_profile",
                  "profile_id", profileId),
              this.GetProfileResponse,
              false,
              callback);
        }

        private void GetProfileResponse(byte[] body, object callback)
        {
            string response = System.Text.Encoding.UTF8.GetString(body);
            ((Action<string>)callback)?.Invoke(response);
        }

        /// <summary>
        /// Add a new profile to your collection. 
        /// </summary>
        public void AddProfile(string broker, string userAccountId, String profileName, String profileDescription, bool? profileDefault, string settings, Action<string> callback)
        {
            // The settings are UTF-8 encoded before the base64 step, so no character is lost.
            var base64Settings = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(settings));

            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                  "command", "money_machine_command",
                  "subcommand", "add_profile",
                  "broker", broker,
                  "user_account_id", userAccountId,
                  "profile_name", profileName,
                  "profile_description", profileDescription,
                  "profile_default", profileDefault ?? false,
                  "settings", base64Settings),
              this.AddProfileResponse,
              false,
              callback);
        }

        private void AddProfileResponse(byte[] body, object callback)
        {
            string response = System.Text.Encoding.UTF8.GetString(body);
            ((Action<string>)callback)?.Invoke(response);
        }

        /// <summary>
        /// Update an existing profile, profileId is the object to update. 
        /// </summary>
        public void UpdateProfile(string profileId, string broker, string userAccountId, String profileName, String profileDescription, bool? profileDefault, string settings, Action<string> callback)
        {
            // Same UTF-8 and base64 encoding as in AddProfile, so both produce matching settings.
            var base64Settings = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(settings));

            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                  "command", "money_machine_command",
                  "subcommand", "update_profile",
                  "profile_id", profileId,
                  "broker", broker,
                  "user_account_id", userAccountId,
                  "profile_name", profileName,
                  "profile_description", profileDescription,
                  "profile_default", profileDefault ?? false,
                  "settings", base64Settings),
              this.UpdateProfileResponse,
              false,
              callback);
        }

        private void UpdateProfileResponse(byte[] body, object callback)
        {
            string response = System.Text.Encoding.UTF8.GetString(body);
            ((Action<string>)callback)?.Invoke(response);
        }

        /// <summary>
        /// Delete the specified profile, profileId is the object to delete.
        /// </summary>
        public void DeleteProfile(String profileId, Action<string> callback)
        {
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                   "command", "money_machine_command",
                   "subcommand", "delete_profile",
                   "profile_id", profileId),
               this.DeleteProfileResponse,
               false,
               callback);
        }

        private void DeleteProfileResponse(byte[] body, object callback)
        {
            string response = System.Text.Encoding.UTF8.GetString(body);
            ((Action<string>)callback)?.Invoke(response);
        }

        private void _connectionLifeCycle_OnConnection(ConnectionLifeCycle source, TalkWithServer serverConnection)
        {
            // Replaced on every new connection, so later requests always use the newest one.
            _serverConnection = serverConnection;
        }

        private void OnTimer(ConnectionLifeCycle sender)
        {}
    }
}
