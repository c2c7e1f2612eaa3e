using System;
using System.Linq;

namespace CyleNia.ZenbeLio.Interfaces {
    /// <summary>
    /// Owns the session: demo login, account status and notification counts.
    /// </summary>
    public interface ILoginManager {

        bool IsDemo { get; }

        AccountStatus AccountStatus { get; }
        
        

        /// <summary>
        /// This is a pass through to the connection object.  For the
        /// most part you do not need to worry about the user name.
        /// Most of the messages are processed based on the session
        /// they came through, not the user name affiliated with the
        /// session.  Obviously that is not true here, since we are
        /// in the process of creating the new session.  This may
        /// be used for display purposes or some rare internal feature.
        /// <remarks>
        /// This is a pass through instead of aggregation because you
        /// can create a class that derives from LoginManager and just
        /// change setUsername and use getUsername, but now we'd have
        /// circular references and start getting into GC and serialization
        /// problems and other lifetime problems. [Using a factory pattern
        /// would fix this.  Maybe someone should do that.]
        /// </remarks>
        /// </summary>
        String Username { get; set; } 
        
        /// <summary>
        /// This is a pass through to the connection object.  This can
        /// be used in case the user wants to save the password.  This
        /// is a "string" not a "char[] " so there is always the possibility
        /// of security leaks like this.  Just think hard if you use this.
        /// </summary>
        String Password { get; set; }

        /// <summary>
        /// This is a pass through to the connection object.
        /// </summary>
        String VendorId { get; set; }

        /// <summary>
        /// Raised when the account status changes; read AccountStatus for the new value.
        /// </summary>
        event AccountStatusUpdate AccountStatusUpdate;

        event UserNotificationsUpdate UserNotificationsUpdate;

        void LogInAsDemo();

        /// <summary>
        /// Not described here; treat it as stronger than LogOut.
        /// </summary>
        void HardReset();

        void LogOut();
    }
}
