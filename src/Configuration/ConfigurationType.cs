/*
 * Names four configuration kinds: Alerts, TopList, MultiStrategy and CustomColumns.
 */
namespace CyleNia.ZenbeLio.Configuration
{
    public enum ConfigurationType
    {
        Alerts,
        TopList,
        MultiStrategy,
        CustomColumns
    }
}
