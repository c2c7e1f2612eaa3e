/*
 * Two request priorities: NORMAL (value 0) and HIGH (value 1).
 */
namespace CyleNia.ZenbeLio.Model
{
    public enum PRIORITY
    {
        NORMAL,
        HIGH,
    }
}
