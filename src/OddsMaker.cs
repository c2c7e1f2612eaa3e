using System.Xml;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// The three states a back-test run moves through, read from the OddsMakerDisposition property.
    /// </summary>
    public enum OddsMakerDisposition {
        NotStarted,
        Working,
        Done
    }

    /// <summary>
    /// Every OddsMaker event passes the sender so one handler can serve several runs and tell them
    /// apart.
    /// </summary>
    public delegate void OddsMakerProgress(string progress, OddsMaker sender);

    /// <summary>
    /// Progress as an XML node, for listeners that want structured data rather than the plain
    /// string of OddsMakerProgress.
    /// </summary>
    public delegate void OddsMakerProgressXml(XmlNode progress, OddsMaker sender);

    public delegate void OddsMakerStatus(OddsMaker sender);

    public delegate void OddsMakerDebug(string debug, OddsMaker sender);

    /// <summary>
    /// Provide a CSV file that was aggregated by the back test.
    /// This should be called exactly once per run (after a successful return from Start).
    /// </summary>
    /// <param name="csv">Text of the CSV file.</param>
    /// <param name="sender">Which OddsMaker sent us the information.</param>
    public delegate void OddsMakerCSV(string csv, OddsMaker sender);

    /// <summary>
    /// One CSV row at a time, as opposed to OddsMakerCSV, which carries the whole aggregated file
    /// once per run.
    /// </summary>
    public delegate void OddsMakerCSVRow(string csv, OddsMaker sender);

    /// <summary>
    /// The filter set will have one of these parameters.  (maybe more)
    /// This tell about the column we modified.  This is not useful for
    /// most backtest users because they don't have a proper GUI to edit
    /// the column.  This strategy puts the new filter value into the
    /// middle of the column header.
    /// </summary>
    public enum OddsMakerColumnConfiguration {
        /// <summary>
        /// The column who's value came from the filter is effectively
        /// free be removed from the GUI.
        /// </summary>
        Strategy,
        /// <summary>
        /// The column who's value came from the filter is likely to be
        /// useful to the user, it should be preserved.  This is not used
        /// very often.
        /// </summary>
        Favorites
    }

    /// <summary>
    /// Reports a URL for the CSV results rather than the text itself.
    /// </summary>
    public delegate void OddsMakerCsvUrl(string url, OddsMaker sender);

    public interface OddsMaker {
        event OddsMakerProgress OddsMakerProgress;
        event OddsMakerProgressXml OddsMakerProgressXml;
        event OddsMakerStatus OddsMakerStatus;
        event OddsMakerDebug OddsMakerDebug;
        event OddsMakerCSV OddsMakerCSV;
        event OddsMakerCSVRow OddsMakerCSVRow;
        event OddsMakerCsvUrl OddsMakerCsvUrl;

        OddsMakerDisposition OddsMakerDisposition {
            get;
        }

        /// <summary>
        /// Check this before Start; the interface itself does not enforce the order.
        /// </summary>
        bool CanStart();

        void Start();

        void Stop();
    }
}
