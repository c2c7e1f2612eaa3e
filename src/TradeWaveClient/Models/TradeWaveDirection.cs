/*
 * Offers Long or Short; default(TradeWaveDirection) is Long, being zero.
 */
using System.Diagnostics.CodeAnalysis;

namespace CyleNia.ZenbeLio.TradeWaveClient.Models
{
    public enum TradeWaveDirection
    {
        Long,
        Short
    }
}
