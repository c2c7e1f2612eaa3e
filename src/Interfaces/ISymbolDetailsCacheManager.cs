/*
 * Requests symbol details either as a returned Info or through a callback.
 */
using System;
using static CyleNia.ZenbeLio.SymbolDetailsCacheManager;

namespace CyleNia.ZenbeLio.Interfaces
{
    public interface ISymbolDetailsCacheManager
    {
        Info Request(String symbol);

        void Request(String symbol, Action<Info> callback);

    }
}
