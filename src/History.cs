namespace CyleNia.ZenbeLio {
    using System;

    /// <summary>Raw-traffic hook. <paramref name="text"/> is a thunk so the string only builds while someone is listening.</summary>
    public delegate void HistoryRawMessage(History sender, string kind, Func<string> text);

    /// <summary>Optional live view of the session's raw history traffic.</summary>
    public interface IHistoryDiagnostics {
        /// <summary>
        /// Listeners receive a text thunk; invoking it is what builds the message, so unheard
        /// traffic costs no string work.
        /// </summary>
        event HistoryRawMessage RawMessage;
        string WindowId { get; }
    }
}
