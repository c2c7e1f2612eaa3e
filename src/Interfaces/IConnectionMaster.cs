/*
 * Gathers a connection's managers behind one IDisposable object, so a caller holds a single
 * reference and disposes it when the connection is no longer needed. These include login, sending,
 * pings, heartbeat, lists, alerts, history, top lists, symbol details, images and more.
 * LoginManager, SendManager and SymbolDetailsCacheManager are exposed as interfaces, while the
 * rest are concrete types.
 */
using System;

namespace CyleNia.ZenbeLio.Interfaces
{
    public interface IConnectionMaster:IDisposable
    {
        ILoginManager LoginManager { get; }

        PingManager PingManager { get; }

        ISendManager SendManager { get; } 

        CommandHeartBeat HeartBeat { get; }

        ListManager ListManager { get; }

        StreamingAlertsManager StreamingAlertsManager { get; }

        HistoryManager HistoryManager { get; }

        MoneyMachineManager MoneyMachineManager { get; }

        TopListManager TopListManager { get; }

        ISymbolDetailsCacheManager SymbolDetailsCacheManager { get; }

        OddsMakerManager OddsMakerManager { get; }

        ImageCacheManager ImageCacheManager { get; }

        CompanyProfileManager CompanyProfileManager { get; }

        InsidersManager InsidersManager { get; }

        ConnectionBase ConnectionBase { get; }

        TraditionalAlertsManager TraditionalAlertsManager { get;  }

    }

}
