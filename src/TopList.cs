using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Indicates that we received data for the identified TopList object.
    /// </summary>
    /// <param name="rows">The data the just arrived.</param>
    /// <param name="sender">The TopList object that generated the data.</param>
    /// <param name="start">The first millisecond for which we are required to send any trades</param>
    /// <param name="end">The first millisecond for which we are not required to send an trades.</param>
    public delegate void TopListData(List<RowData> rows, DateTime? start, DateTime? end, TopList sender);

    /// <summary>
    /// Indicates that the TopList has experience a change to its status.
    /// The parameter indicates which one object has experienced the status
    /// change.  Typically you need to look at the object in some way to
    /// determine the meaning of the event.
    /// </summary>
    /// <param name="sender"></param>
    public delegate void TopListStatus(TopList sender);

    /// <summary>
    /// This object represents all of the information that a server needs to send
    /// one set of TopList to the client.
    /// 
    /// This object belongs to us and should be good for the lifetime of the connection.
    /// It is ok to cache a copy of this object and re-use it, if that makes sense for your
    /// application.
    /// </summary>
    public interface TopList {
        /// <summary>
        /// This is called whenever we received new data for this TopList.
        /// This will normally occur once each minute during market hours.
        /// </summary>
        event TopListData TopListData;

        /// <summary>
        /// This is called whenever the status of this TopList changes.
        /// </summary>
        event TopListStatus TopListStatus;

        /// <summary>
        /// Used to start the flow of data.  This will create an internal
        /// thread to handle all of the events.  After this method returns you
        /// can start to get event calls.  The internal thread will continue to
        /// run until you call Stop.
        /// </summary>
        void Start();

        /// <summary>
        /// This method should be called in order to stop the server.  This
        /// is not automatic.  When we lose our connection to the TI server
        /// this will not be stopped.  This method may be called multiple
        /// times, although only the first call has any effect.
        /// 
        /// The next call to TopListStatus indicates that Start can be called
        /// again, if you like.
        /// </summary>
        void Stop();

        /// <summary>
        /// Provide information about the configuration of this TopList.  This will
        /// tell the server which strategy this TopList is using, and such.
        /// </summary>
        TopListInfo TopListInfo {
            // Read-only here; the configuration is fixed for the lifetime of the object.
            get;
        }
    }
}
