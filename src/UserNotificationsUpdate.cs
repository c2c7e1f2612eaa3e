using System;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Counts are per user; userName tells which user they belong to.
    /// </summary>
    public struct UserNotificationsArgs
    {
        public Int32 readCount;
        public Int32 unreadCount;
        public Int32 requiresAcknowledgementCount;
        public String userName;
    }

    /// <summary>
    /// Called when we receive updated information about the user's notifications.
    /// </summary>
    /// <param name="source">The login manager that received the update.</param>
    /// <param name="args">The notification counts and the user they belong to.</param>
    public delegate void UserNotificationsUpdate(LoginManager source, UserNotificationsArgs args);
    
}
