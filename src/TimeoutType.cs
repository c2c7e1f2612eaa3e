/*
 * Lists four timeout kinds; Close is zero, hence the default.
 */
namespace CyleNia.ZenbeLio {
    public enum TimeoutType {
        Close,
        Open,
        MinutesAfterEntry,
        FutureClose
    }
}
