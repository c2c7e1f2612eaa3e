/*
 * Covers the image cache, GeneralInfo, the holiday list and the market snapshot feed with its
 * heartbeat. The image and snapshot tests each open their own master through _fixture.Connect and
 * dispose it at the end. GeneralInfo requests through the fixture's master, while holidays go
 * through the HolidayManager singleton, whose handler is removed in finally. The snapshot test
 * reads raw bodies through ConnectionBase.Preview to learn subscription ids, then sends heartbeats
 * to check acknowledgement, loss, resubscription and the stop after Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using Newtonsoft.Json.Linq;
using StandIn;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J23 alert images, J24 general info, J25 holidays, J26 market snapshot and heartbeat.</summary>
    [Collection("Server")]
    public class InfoTests
    {
        private readonly ServerFixture _fixture;

        public InfoTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ImagesAreNullUntilCachedThenBitmaps()
        {
            // A master of its own, so its image cache starts empty.
            using (var master = _fixture.Connect(ServerFixture.User, ServerFixture.Password))
            {
                ImageCacheManager images = master.ImageCacheManager;
                int reports = 0;
                images.CachedImageAvailable += () => Interlocked.Increment(ref reports);
                // Uncached images return null at first; after CachedImageAvailable has fired, the
                // same lookups return bitmaps.
                Assert.Null(images.GetAlert("NHP"));
                Assert.Null(images.GetFilter("Price"));
                Assert.Null(images.Get(ImageCacheManager.TEXTURES, "wood.gif", true));
                Assert.True(ServerFixture.WaitFor(() => reports > 0 && images.GetAlert("NHP") != null &&
                    images.GetFilter("Price") != null && images.Get(ImageCacheManager.TEXTURES, "wood.gif") != null));
                Bitmap alert = images.GetAlert("NHP");
                Assert.Equal(new Size(20, 20), alert.Size);
                // A repeated lookup returns the same Bitmap instance.
                Assert.Same(alert, images.GetAlert("NHP"));
            }
        }

        [Fact]
        public void GeneralInfoNamesAlertsAndExchanges()
        {
            var info = new GeneralInfo();
            int received = 0;
            info.Received += sender => Interlocked.Increment(ref received);
            Assert.False(info.DataReady);
            // Before any data arrives, GetOddsMakerDays returns 30; after the reply it falls
            // between 50 and 70.
            Assert.Equal(30, info.GetOddsMakerDays());
            info.RequestNow(_fixture.Master.SendManager);
            Assert.True(ServerFixture.WaitFor(() => received == 1));
            Assert.True(info.DataReady);
            // The alert order matches the Catalogue's order.
            Assert.Equal(Catalogue.Alerts.Select(alert => alert.Code), info.GetAlertsInOrder());
            Assert.Equal("New high", info.GetAlertName("NHP"));
            Assert.Equal("Gap ($)", info.GetAlertFilter("GUP"));
            Assert.Equal(AlertColorType.Bullish, info.GetAlertColor("NHP"));
            Assert.Equal(AlertColorType.Bearish, info.GetAlertColor("NLP"));
            Assert.Equal(AlertColorType.Neutral, info.GetAlertColor("HV"));
            // An unknown code gives the Unknown color and an empty name, while an unknown exchange
            // code comes back as itself.
            Assert.Equal(AlertColorType.Unknown, info.GetAlertColor("NOPE"));
            Assert.Equal("", info.GetAlertName("NOPE"));
            Assert.Equal("Toronto Stock Exchange", info.GetExchangeName("TSX"));
            Assert.Equal("XYZ", info.GetExchangeName("XYZ"));
            DateTime oldest = info.GetOldestAlert().Value;
            Assert.InRange((DateTime.Now - oldest).TotalDays, 80, 100);
            Assert.InRange(info.GetOddsMakerDays(), 50, 70);
        }

        [Fact]
        public void HolidaysTellClosedAndHalfDaysByCountry()
        {
            var lists = new ConcurrentQueue<List<Holiday>>();
            // The listener is held in a variable so the finally block can remove it from the
            // singleton.
            HolidaysReceivedHandler listener = holidays => lists.Enqueue(holidays);
            HolidayManager holidayManager = HolidayManager.Instance();
            holidayManager.HolidaysReceived += listener;
            try
            {
                holidayManager.RequestHolidays();
                Assert.True(ServerFixture.WaitFor(() => lists.Count > 0));
                // The event passes the very list object that Holidays exposes.
                Assert.Same(holidayManager.Holidays, lists.Single());
                // The closed November day for the US is a Thursday between the 22nd and the 28th.
                DateTime thanksgiving = holidayManager.Holidays.First(day => day.Country == HolidayCountry.US && day.Day.Month == 11 && day.Closed).Day;
                Assert.Equal(DayOfWeek.Thursday, thanksgiving.DayOfWeek);
                Assert.InRange(thanksgiving.Day, 22, 28);
                Assert.True(holidayManager.IsMarketClosed(thanksgiving));
                // Without an exchange the US holiday counts as closed, but the "CAT" exchange
                // stays open on it.
                Assert.False(holidayManager.IsMarketClosed("CAT", thanksgiving));
                // The following day is a half day for NYSE without counting as closed.
                Assert.True(holidayManager.IsHalfDay("NYSE", thanksgiving.AddDays(1)));
                Assert.False(holidayManager.IsMarketClosed(thanksgiving.AddDays(1)));
                DateTime victoriaDay = holidayManager.Holidays.First(day => day.Country == HolidayCountry.Canada && day.Day.Month == 5).Day;
                // The Canada May holiday closes "CAV" but not the call without an exchange.
                Assert.True(holidayManager.IsMarketClosed("CAV", victoriaDay));
                Assert.False(holidayManager.IsMarketClosed(victoriaDay));
            }
            finally
            {
                holidayManager.HolidaysReceived -= listener;
            }
        }

        [Fact]
        public void SnapshotFeedBeatsResubscribesWhenLostAndStops()
        {
            using (var master = _fixture.Connect(ServerFixture.User, ServerFixture.Password))
            {
                var ids = new ConcurrentQueue<string>();
                master.ConnectionBase.Preview += (source, args) =>
                {
                    string body = TalkWithServer.BytesToStr(args.messageBody);
                    // Only subscribe-success bodies are parsed as JSON, to record each
                    // SubscriptionId.
                    if (null != body && body.Contains("market_snapshot_subscribe_success"))
                        ids.Enqueue((string)JObject.Parse(body)["SubscriptionId"]);
                };
                var acknowledged = new ConcurrentQueue<string>();
                var lost = new ConcurrentQueue<string>();
                master.HeartBeat.HeartBeatAcknowledged += id => acknowledged.Enqueue(id);
                master.HeartBeat.SubscriptionLost += id => lost.Enqueue(id);
                var snapshots = new ConcurrentQueue<MarketSnapshotPayload>();
                var feed = new MarketSnapshotFeedManager(master);
                feed.SnapshotReceived += payload => snapshots.Enqueue(payload);
                feed.Subscribe();
                Assert.True(ServerFixture.WaitFor(() => snapshots.Count > 0 && ids.Count == 1));
                snapshots.TryPeek(out var snapshot);
                Assert.True(snapshot.HasData);
                Assert.NotNull(snapshot.Data.Session.BullishPercent);
                Assert.NotNull(snapshot.Data.Last5m.BearishPercent);
                ids.TryPeek(out string first);
                // A heartbeat carrying the live id is acknowledged.
                master.HeartBeat.SendHeartBeat(first);
                Assert.True(ServerFixture.WaitFor(() => acknowledged.Contains(first)));

                // A heartbeat for an id the feed doesn't hold: reported lost, and the feed stays.
                master.HeartBeat.SendHeartBeat("no-such-id");
                Assert.True(ServerFixture.WaitFor(() => lost.Contains("no-such-id")));
                Thread.Sleep(1000);
                // There is still one id, so a lost unknown id does not make the feed resubscribe.
                Assert.Single(ids);

                // The server forgets the feed's id: the next heartbeat finds it lost and the feed subscribes again.
                master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", "alerts_service_command",
                    "subcommand", "market_snapshot_unsubscribe", "subscription_id", first));
                master.HeartBeat.SendHeartBeat(first);
                Assert.True(ServerFixture.WaitFor(() => lost.Contains(first) && ids.Count == 2));
                int count = snapshots.Count;
                // New snapshots arrive under the second subscription.
                Assert.True(ServerFixture.WaitFor(() => snapshots.Count > count));

                feed.Dispose();
                Thread.Sleep(500);
                count = snapshots.Count;
                Thread.Sleep(3000);
                // No snapshot arrives in the three seconds after Dispose, and a heartbeat with the
                // latest id is then reported lost.
                Assert.Equal(count, snapshots.Count);
                master.HeartBeat.SendHeartBeat(ids.Last());
                Assert.True(ServerFixture.WaitFor(() => lost.Contains(ids.Last())));
            }
        }
    }
}
