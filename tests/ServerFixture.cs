using System;
using System.Diagnostics;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenbeLio.Tests
{
    /// <summary>
    /// The stand-in server on a free loopback port, and the process's first ConnectionMaster,
    /// logged in with a paid account. ConnectionMaster.First, StockDataManager and the Instance()
    /// singletons use this one.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string User = "tester";
        public const string Password = "secret";
        public readonly StandInServer Server;
        public readonly ConnectionMaster Master;

        public ServerFixture()
        {
            Server = new StandInServer
            {
                ClientToServerKey = "<LIVE_CLIENT_TO_SERVER_SECRET>",
                ServerToClientKey = "<LIVE_SERVER_TO_CLIENT_SECRET>"
            };
            Server.Start();
            Server.AddAccount(User, Password);
            Server.MarkPaid(User);
            Master = Connect(User, Password);
            Assert.True(WaitFor(() => Master.LoginManager.AccountStatus == AccountStatus.Good), "fixture login");
        }

        /// <summary>A new ConnectionMaster pointed at the stand-in, as a caller sets one up.</summary>
        public ConnectionMaster Connect(string user, string password)
        {
            var master = new ConnectionMaster();
            master.ConnectionBase.ConnectionFactory = new TcpConnectionFactory("127.0.0.1", Server.Port);
            master.LoginManager.Username = user;
            master.LoginManager.Password = password;
            return master;
        }

        public static bool WaitFor(Func<bool> condition, double seconds = 10)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Master.Dispose();
            Server.Dispose();
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
