using System.Linq;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// We have a server in USA and one in Canada.  (Maybe more in the future.)
    /// This tells us which one to use.  This is in ConnectionMaster because of
    /// our commitment to support future changes in this area.  Obviously
    /// whoever uses this is free to make the value permanent.
    /// 
    /// They are listed in order from east to west.
    /// </summary>
    public enum SelectedLocation {
        /// <summary>
        /// Keep the east-to-west order when adding locations; code may depend on the ordinal
        /// position.
        /// </summary>
        US,
        Canada
    }
}
