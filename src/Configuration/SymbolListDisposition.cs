/*
 * Picks how a symbol list applies; All is zero, hence the default value.
 */
namespace CyleNia.ZenbeLio.Configuration
{
    public enum SymbolListDisposition
    {
        All = 0,
        OnlyThese = 1,
        ExcludeThese = 2,
        SingleSymbol = 3
    }
}
