using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Indicates that we received a new configuration for the source object.
    /// </summary>
    /// <param name="source">Which StreamingAlert object this pertains to.</param>
    public delegate void StreamingAlertsConfig(StreamingAlerts source);

    /// <summary>
    /// Indicates that we received data for the identified StreamingAlerts object.
    /// </summary>
    /// <param name="data">The data that we received.</param>
    /// <param name="source">Which StreamingAlerts object pertains to the data.</param>
    public delegate void StreamingAlertsData(List<RowData> data, StreamingAlerts source);

    /// <summary>
    /// This object represents all of the information that a server needs to send
    /// one unique set of alerts to the client.
    /// 
    /// This object belongs to us and should be good for the lifetime of the connection.
    /// It is ok to cache a copy of this object and re-use it, if that makes sense for your
    /// application.
    /// </summary>
    public interface StreamingAlerts {

        /// <summary>
        /// This will be called whenever the StreamingAlerts has new data to share.
        /// </summary>
        event StreamingAlertsData StreamingAlertsData;

        /// <summary>
        /// This will be called whenever the server sends us new configuration information.
        /// </summary>
        event StreamingAlertsConfig StreamingAlertsConfig;

        /// <summary>
        /// This method should be used the first time, and at most once, in order to get the
        /// ball rolling.
        /// 
        /// Once this object is started it is owned by us until it is stopped.
        /// </summary>
        void Start();

        /// <summary>
        /// This method should be called in order to stop the server.  This
        /// is not automatic.  When we lose our connection to the TI server
        /// this will not be stopped.  This method may be called multiple times,
        /// although only the first such call can have any effect.
        /// 
        /// Once this object is stopped it is owned by the system memory manager.
        /// Do not use this object again after calling Stop() once.
        /// </summary>
        void Stop();

        /// <summary>
        /// Identifies the particular query we are making.
        /// </summary>
        String Config { get; }

        /// <summary>
        /// Not covered by Config, which alone identifies the query.
        /// </summary>
        String WindowName { get; }

        /// <summary>
        /// Describes the columns of each row delivered through StreamingAlertsData.
        /// </summary>
        IList<ColumnInfo> Columns { get; }
    }
}
