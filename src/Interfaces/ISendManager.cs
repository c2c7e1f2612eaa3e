using System;
using System.Collections.Generic;


namespace CyleNia.ZenbeLio.Interfaces {
    /// <summary>
    /// This object ensures that our packages are delivered to the server
    /// reliably and in order.  Users just stuff data in.  This object
    /// (invisibly) allocates sequence numbers for us.  This object
    /// (invisibly) blocks until there is bandwidth available.  This
    /// object handles (invisibly) re-sending packages if we do not
    /// get confirmation that they were received.  Such duplicate messages
    /// do not result in any strange complex backlog, they just use up
    /// network bandwidth until we get a confirmation. (See also
    /// confirmations below).
    /// 
    /// In short, just hand over a message and let this object do the rest.
    /// Maintain a copy of the client if you want a callback when the request
    /// is done.
    /// </summary>
    public interface ISendManager {
        /// <summary>
        /// Queues the given message to be sent as soon as possible and then
        /// returns immediately.  The optional response will be called when
        /// the server can respond.  The callback signature indicates whether
        /// the request was answered and has what information on the other
        /// side.  If the request was not answered then that usually indicates
        /// we got disconnected.  In that case your code will need to be prepared
        /// to resend your request once we are connected again.
        /// </summary>
        ///
        /// <param name="message">
        /// The body of the message.
        /// </param>
        /// <param name="response">
        /// The callback to call and indicate that we have the response.
        /// May be called before this returns or at any later time.  By
        /// default this is null and we do not plan to call it.
        /// </param>
        /// <param name="streaming">
        /// If true, we should call the response each time we get another
        /// replay message.  If false, this callback is only executed once. 
        /// (unless the request fails) This defaults to false.  This is
        /// useful if you subscribe to a data stream and you want to register
        /// a single callback to be called for each item you get in the 
        /// stream.
        /// </param>
        /// <param name="clientId">
        /// An optional identifier for the client making this request.
        /// </param>
        /// <param name="cancelToken">
        /// A convenient time to cancel this request.  This is another way
        /// to cancel, which is more efficient for queued messages and is
        /// otherwise supported as well. <see cref="CancelMessage(CyleNia.ServerConnection.TalkWithServer.CancelToken)"/>
        /// </param>
        void SendMessage(Dictionary<string, byte[]> message, CyleNia.ServerConnection.TalkWithServer.Response response = null, bool streaming = false, Object clientId = null, ServerConnection.TalkWithServer.CancelToken cancelToken = null);        
        
        /// <summary>
        /// Cancel this message.  Either queue it or stop getting responses
        /// or something in between.
        /// </summary>
        /// <param name="cancelToken">
        /// The token of the request we want to cancel.
        /// </param>
        void CancelMessage(CyleNia.ServerConnection.TalkWithServer.CancelToken cancelToken);


        /// <summary>
        /// An optional action that can be filled in to be notified when the
        /// GUI thread appears to be non-responsive.
        /// </summary>
        Action<String> IsTheGuiAliveAction { get; set; }

        /// <summary>
        /// Lets senders act differently on a demo session, matching ILoginManager.IsDemo.
        /// </summary>
        Boolean isDemo();
    }
}
