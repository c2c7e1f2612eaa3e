using System;
using System.Collections.Generic;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Called whenever a round-trip completes.  This is used to determine how close the
    /// user is to the ping location we connected to and monitor dynamic network congestion.
    /// </summary>
    /// <param name="pingTime">How long it took for the round-trip surrounding the event.  This was measured inside our software</param>
    public delegate void PingUpdate(TimeSpan pingTime);

    /// <summary>
    /// Lets a listener see a message from the given connection along with the request that produced
    /// it.
    /// </summary>
    public delegate void Preview(ConnectionBase source, PreviewArgs args);

    public struct PreviewArgs {
        /// <summary>
        /// False when the message could not be matched or decoded; the other fields may then be
        /// unset.
        /// </summary>
        public bool goodMessage;
        public byte[] messageBody;
        public DateTime originalTimestamp;
        /// <summary>
        /// The request as it was sent, in the same name-to-bytes form that ISendManager.SendMessage
        /// takes.
        /// </summary>
        public Dictionary<string, byte[]> originalRequest;
    }
}
