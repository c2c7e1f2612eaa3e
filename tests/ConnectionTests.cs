/*
 * Drives fresh ConnectionMaster instances against the test server shared through ServerFixture.
 * The tests cover login outcomes, the special and demo logins, pings, messages queued before
 * login, and recovery after the server drops every client. NewMaster points each master's
 * connection factory at the fixture server's loopback port, and LogIn only sets credentials; the
 * tests then wait for the effect. Callbacks fill concurrent queues or interlocked counters because
 * they can arrive on other threads, and ServerFixture.WaitFor polls a condition until it holds or
 * gives up.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J1 log in, J2 ping, J3 send queue, J29 reconnect.</summary>
    [Collection("Server")]
    public class ConnectionTests
    {
        /// <summary>
        /// Shared by every class in the "Server" collection, so the server and the fixture's own
        /// master outlive any single test.
        /// </summary>
        private readonly ServerFixture _fixture;

        public ConnectionTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The returned master has no credentials yet; the queued-message tests rely on messages
        /// sent through it before LogIn being held until login completes.
        /// </summary>
        private ConnectionMaster NewMaster()
        {
            var master = new ConnectionMaster();
            master.ConnectionBase.ConnectionFactory = new TcpConnectionFactory("127.0.0.1", _fixture.Server.Port);
            return master;
        }

        /// <summary>
        /// Only the two properties are set; the tests wait for a status right after, so assigning
        /// them is what starts the login.
        /// </summary>
        private static void LogIn(ConnectionMaster master, string user, string password)
        {
            master.LoginManager.Username = user;
            master.LoginManager.Password = password;
        }

        [Fact]
        public void PaidAccountLogsInWithUserIdAndNotices()
        {
            // The two notices carry opposite flag pairs and are expected to produce one read, one
            // unread and one requiring acknowledgement in the counts checked below.
            var account = _fixture.Server.AddAccount("paid", "pw");
            account.Notices.Add(Tuple.Create("welcome", true, false));
            account.Notices.Add(Tuple.Create("new rules", false, true));
            _fixture.Server.MarkPaid("paid");
            using (var master = NewMaster())
            {
                var statuses = new ConcurrentQueue<AccountStatusArgs>();
                var notices = new ConcurrentQueue<UserNotificationsArgs>();
                master.LoginManager.AccountStatusUpdate += (source, args) => statuses.Enqueue(args);
                master.LoginManager.UserNotificationsUpdate += (source, args) => notices.Enqueue(args);
                LogIn(master, "paid", "pw");
                // Waiting on notices rather than the status lets Single below prove that exactly
                // one AccountStatusUpdate had arrived by then.
                Assert.True(ServerFixture.WaitFor(() => notices.Count > 0));
                var good = statuses.Single();
                Assert.Equal(AccountStatus.Good, good.accountStatus);
                Assert.Equal(account.UserId, good.userId);
                Assert.True(good.nextPayment > DateTime.Now);
                notices.TryPeek(out var counts);
                Assert.Equal(1, counts.readCount);
                Assert.Equal(1, counts.unreadCount);
                Assert.Equal(1, counts.requiresAcknowledgementCount);
                Assert.Equal("paid", counts.userName);
            }
        }

        [Fact]
        public void LoginFailuresAreReportedAndUnpaidSendsNothing()
        {
            // Three masters cover the three failures: right password but unpaid, wrong password
            // for a known user, and an unknown user.
            _fixture.Server.AddAccount("unpaid", "pw");
            using (var unpaid = NewMaster())
            using (var wrongPassword = NewMaster())
            using (var unknown = NewMaster())
            {
                int answered = 0;
                // Queued before login on the unpaid master; answered must still be 0 at the end,
                // so nothing queued is sent for an account that requires payment.
                unpaid.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping", "response", "1"),
                    (body, id) => Interlocked.Increment(ref answered));
                LogIn(unpaid, "unpaid", "pw");
                LogIn(wrongPassword, "unpaid", "nope");
                LogIn(unknown, "nobody", "pw");
                Assert.True(ServerFixture.WaitFor(() => unpaid.LoginManager.AccountStatus == AccountStatus.RequirePayment));
                Assert.True(ServerFixture.WaitFor(() => wrongPassword.LoginManager.AccountStatus == AccountStatus.BadPassword));
                Assert.True(ServerFixture.WaitFor(() => unknown.LoginManager.AccountStatus == AccountStatus.BadUserName));
                // The sleep gives any late reply or status change time to appear before the test
                // asserts that none did.
                Thread.Sleep(2000);
                Assert.Equal(0, answered);
                Assert.Equal(AccountStatus.RequirePayment, unpaid.LoginManager.AccountStatus);
            }
        }

        [Fact]
        public void SpecialLoginReachesGoodAndDemoAndLogOut()
        {
            using (var master = NewMaster())
            {
                ((LoginManager)master.LoginManager).UseSpecialLogin = true;
                // The special login ignores the password, so the fixture's user reaches Good with
                // any text.
                LogIn(master, ServerFixture.User, "ignored by the special login");
                Assert.True(ServerFixture.WaitFor(() => master.LoginManager.AccountStatus == AccountStatus.Good));
                // The count is taken after login so that a drop of exactly one shows LogOut closed
                // this master's connection.
                int before = _fixture.Server.ClientCount;
                master.LoginManager.LogOut();
                Assert.True(ServerFixture.WaitFor(() => _fixture.Server.ClientCount == before - 1));
                // The count must still be one lower after the sleep, so the master does not
                // reconnect by itself after LogOut.
                Thread.Sleep(2000);
                Assert.Equal(before - 1, _fixture.Server.ClientCount);
                // IsDemo is checked straight after the call, with no wait, so the demo login takes
                // effect synchronously.
                master.LoginManager.LogInAsDemo();
                Assert.True(master.LoginManager.IsDemo);
            }
        }

        [Fact]
        public void PingReportsTimeAndWorkingStatus()
        {
            using (var master = NewMaster())
            {
                var pings = new ConcurrentQueue<TimeSpan>();
                var statuses = new ConcurrentQueue<string>();
                master.PingManager.PingUpdate += time => pings.Enqueue(time);
                master.ConnectionBase.ConnectionStatusUpdate += (source, args) => statuses.Enqueue(args.message);
                LogIn(master, ServerFixture.User, ServerFixture.Password);
                Assert.True(ServerFixture.WaitFor(() => pings.Count > 0));
                // The reported round-trip time must be positive, and some status message must
                // begin with "Working:".
                Assert.True(pings.First() > TimeSpan.Zero);
                Assert.Contains(statuses, message => message.StartsWith("Working:"));
            }
        }

        [Fact]
        public void QueuedRequestGoesOutAfterLoginUnlessCancelled()
        {
            using (var master = NewMaster())
            {
                byte[] reply = null;
                int cancelledRan = 0;
                var token = new TalkWithServer.CancelToken();
                // Both pings are queued before login; the second carries a token and is cancelled
                // while it is still queued.
                master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping", "response", "1"), (body, id) => reply = body);
                master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "ping", "response", "1"),
                    (body, id) => Interlocked.Increment(ref cancelledRan), false, null, token);
                master.SendManager.CancelMessage(token);
                LogIn(master, ServerFixture.User, ServerFixture.Password);
                Assert.True(ServerFixture.WaitFor(() => reply != null));
                // Half a second after the first reply arrives, the cancelled message's callback
                // still must not have run.
                Thread.Sleep(500);
                Assert.Equal(0, cancelledRan);
            }
        }

        [Fact]
        public void DroppedConnectionFailsPendingAndLogsInAgain()
        {
            using (var master = NewMaster())
            {
                int logins = 0;
                var drops = new ConcurrentQueue<ConnectionStatusCallbackArgs>();
                // Each completed login delivers notices, so counting UserNotificationsUpdate
                // events counts logins.
                master.LoginManager.UserNotificationsUpdate += (source, args) => Interlocked.Increment(ref logins);
                master.ConnectionBase.ConnectionStatusUpdate += (source, args) => { if (args.isServerDisconnect) drops.Enqueue(args); };
                LogIn(master, ServerFixture.User, ServerFixture.Password);
                Assert.True(ServerFixture.WaitFor(() => logins == 1));
                var pending = new ConcurrentQueue<Tuple<byte[], object>>();
                // The server never answers this command; after the drop the callback is expected
                // to run once, with a null body and the "mine" value passed here as its id.
                master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "never_answered"),
                    (body, id) => pending.Enqueue(Tuple.Create(body, id)), true, "mine");
                // The pause lets the message reach the server before the drop, so it is pending
                // rather than still queued.
                Thread.Sleep(1000);
                _fixture.Server.DropClients();
                Assert.True(ServerFixture.WaitFor(() => pending.Count == 1));
                Assert.True(pending.TryPeek(out var result));
                Assert.Null(result.Item1);
                Assert.Equal("mine", result.Item2);
                Assert.True(ServerFixture.WaitFor(() => drops.Count > 0));
                // Reconnecting and logging in again takes longer, so WaitFor is given a limit of
                // 20 instead of its default.
                Assert.True(ServerFixture.WaitFor(() => logins == 2, 20));
                Assert.Equal(AccountStatus.Good, master.LoginManager.AccountStatus);
                // DropClients also cuts the fixture's own master, which must log in again or later
                // tests that use it would fail.
                Assert.True(ServerFixture.WaitFor(() => _fixture.Master.LoginManager.AccountStatus == AccountStatus.Good));
            }
        }
    }
}
