/*
 * Runs a timed session from the command line: it builds a ConnectionMaster, attaches console
 * printers to its connection, account, notification and ping events, gives it a TCP factory and
 * the credentials, waits, then logs out and disposes it.
 */
using System;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;

namespace Example
{
    /// <summary>
    /// The library's start: connect to a server, log in, and print what the connection reports.
    /// Usage: Example.exe HOST PORT USER PASSWORD [SECONDS]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than four arguments print the usage and exit with code 2; any argument after
            // the fifth is ignored.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: Example.exe HOST PORT USER PASSWORD [SECONDS]");
                return 2;
            }
            // SECONDS defaults to 10; int.Parse throws on text that is not an integer, so a bad
            // value ends the run with an exception instead of the usage message.
            int seconds = args.Length > 4 ? int.Parse(args[4]) : 10;
            var connectionMaster = new ConnectionMaster();
            connectionMaster.ConnectionBase.ConnectionStatusUpdate += (source, status) =>
                Console.WriteLine("ConnectionStatusUpdate: " + status.message + (status.isServerDisconnect ? " (disconnect)" : ""));
            connectionMaster.LoginManager.AccountStatusUpdate += (source, status) =>
                Console.WriteLine("AccountStatusUpdate: " + status.accountStatus + " (" +
                    AccountStatusHelper.English(status.accountStatus) + "), user id " + status.userId);
            connectionMaster.LoginManager.UserNotificationsUpdate += (source, notices) =>
                Console.WriteLine("UserNotificationsUpdate: " + notices.readCount + " read, " + notices.unreadCount +
                    " unread, " + notices.requiresAcknowledgementCount + " to acknowledge");
            connectionMaster.PingManager.PingUpdate += pingTime =>
                Console.WriteLine("PingUpdate: " + pingTime.TotalMilliseconds + " ms");
            connectionMaster.ConnectionBase.ConnectionFactory = new TcpConnectionFactory(args[0], int.Parse(args[1]));
            connectionMaster.LoginManager.Username = args[2];
            connectionMaster.LoginManager.Password = args[3];
            // Blocks for the session length, for example 30 seconds when SECONDS is 30.
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            connectionMaster.LoginManager.LogOut();
            connectionMaster.Dispose();
            return 0;
        }
    }
}
