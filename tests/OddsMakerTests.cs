/*
 * Runs back-tests and Money Machine profile calls against the shared logged-in fixture connection
 * and checks what comes back. For back-tests, the Run helper subscribes to every OddsMaker event
 * before the test calls Start. The test then polls with WaitFor until the disposition reaches Done
 * and checks what was queued. A request is also round-tripped through an XML element, comparing
 * every public property. Profile tests log in a separate paid account and turn each callback-based
 * manager call into a blocking one with Call. They then load the replies into the static
 * GlobalDataSettings profile list, which any later load replaces.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Xml;
using CyleNia.ZenbeLio;
using Newtonsoft.Json;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J16 OddsMaker back-test, J17 Money Machine profiles.</summary>
    [Collection("Server")]
    public class OddsMakerTests
    {
        private readonly ServerFixture _fixture;

        public OddsMakerTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Wraps one OddsMaker and records, in arrival order, everything it raises; the handlers
        /// enqueue while the test thread reads, hence the concurrent queues.
        /// </summary>
        private class Run
        {
            public readonly OddsMaker OddsMaker;
            public readonly ConcurrentQueue<OddsMakerDisposition> Statuses = new ConcurrentQueue<OddsMakerDisposition>();
            public readonly ConcurrentQueue<string> Progress = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<XmlNode> ProgressXml = new ConcurrentQueue<XmlNode>();
            public readonly ConcurrentQueue<string> Rows = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string> Csv = new ConcurrentQueue<string>();

            public Run(ConnectionMaster master, OddsMakerRequest request)
            {
                // Handlers are attached here, before any Start, so the first Working status and
                // the earliest progress are never missed.
                OddsMaker = master.OddsMakerManager.GetOddsMaker(request);
                // Stores the disposition as it stands when the event fires, so the test can
                // compare the whole sequence of states afterwards.
                OddsMaker.OddsMakerStatus += sender => Statuses.Enqueue(sender.OddsMakerDisposition);
                OddsMaker.OddsMakerProgress += (progress, sender) => Progress.Enqueue(progress);
                OddsMaker.OddsMakerProgressXml += (progress, sender) => ProgressXml.Enqueue(progress);
                OddsMaker.OddsMakerCSVRow += (row, sender) => Rows.Enqueue(row);
                OddsMaker.OddsMakerCSV += (csv, sender) => Csv.Enqueue(csv);
            }
        }

        [Fact]
        public void BackTestReportsProgressAndCsvThenDone()
        {
            // Two test days with CSV requested: the expected result is two progress messages and,
            // per day, one CSV line for each US market row.
            var run = new Run(_fixture.Master, new OddsMakerRequest { SuccessMinMove = 1, DaysOfTest = 2, RequestCsvFile = true, Location = SelectedLocation.US });
            // CanStart is true only before the run; after Done it is false, so an OddsMaker is
            // used for one run.
            Assert.True(run.OddsMaker.CanStart());
            run.OddsMaker.Start();
            Assert.True(ServerFixture.WaitFor(() => run.OddsMaker.OddsMakerDisposition == OddsMakerDisposition.Done));
            // Exactly two status events: Working on start and Done at the end, with nothing
            // repeated.
            Assert.Equal(new[] { OddsMakerDisposition.Working, OddsMakerDisposition.Done }, run.Statuses.ToArray());
            Assert.False(run.OddsMaker.CanStart());
            // One progress message per day (2 days, 2 messages), sent as RTF text because XmlMode
            // is off.
            Assert.Equal(2, run.Progress.Count);
            Assert.All(run.Progress, progress => Assert.StartsWith("{\\rtf\\ansi", progress));
            Assert.Empty(run.ProgressXml);
            string csv = Assert.Single(run.Csv);
            // RemoveEmptyEntries drops the empty piece after a trailing CRLF, so lines holds the
            // header plus data lines only.
            string[] lines = csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("Symbol,", lines[0]);
            // With, for example, 5 US rows over 2 days there are 10 data lines, so lines.Length is
            // 11.
            Assert.Equal(2 * _fixture.Server.Market.Rows.Count(row => row.Country == "US"), lines.Length - 1);
            // Skipping the header and its two-character CRLF, the rest of the CSV must equal the
            // row events joined in order, so row events carry the same text and line endings.
            Assert.Equal(csv.Substring(lines[0].Length + 2), string.Concat(run.Rows));
        }

        [Fact]
        public void XmlModeProgressIsANodeAndNoCsvUnlessAsked()
        {
            var run = new Run(_fixture.Master, new OddsMakerRequest { XmlMode = true, DaysOfTest = 2, RequestCsvFile = false });
            run.OddsMaker.Start();
            Assert.True(ServerFixture.WaitFor(() => run.OddsMaker.OddsMakerDisposition == OddsMakerDisposition.Done));
            // In XML mode each progress is a node whose DAY attribute counts the days, here 1 then
            // 2.
            Assert.Equal(new[] { "1", "2" }, run.ProgressXml.Select(node => node.Attributes["DAY"].Value));
            // XML mode sends no RTF progress, and without RequestCsvFile neither rows nor a final
            // CSV arrive.
            Assert.Empty(run.Progress);
            Assert.Empty(run.Rows);
            Assert.Empty(run.Csv);
        }

        [Fact]
        public void StopCancelsARunningBackTestAndOnlyMarksAnUnstartedOne()
        {
            // 200 days keeps the run busy long enough to still be working when Stop is called.
            var run = new Run(_fixture.Master, new OddsMakerRequest { DaysOfTest = 200, RequestCsvFile = true });
            run.OddsMaker.Start();
            // Waiting for the first progress makes sure Stop interrupts a run already in progress.
            Assert.True(ServerFixture.WaitFor(() => run.Progress.Count > 0));
            run.OddsMaker.Stop();
            int progress = run.Progress.Count;
            // A second of quiet with no new progress shows the run really halted.
            Thread.Sleep(1000);
            Assert.Equal(progress, run.Progress.Count);
            Assert.Empty(run.Csv);
            // A stopped run ends with the same Working, Done pair as a finished one, but without a
            // CSV.
            Assert.Equal(new[] { OddsMakerDisposition.Working, OddsMakerDisposition.Done }, run.Statuses.ToArray());

            var unstarted = new Run(_fixture.Master, new OddsMakerRequest { DaysOfTest = 1 });
            // Stop before Start marks the OddsMaker Done without raising a status event, and it
            // can no longer be started.
            unstarted.OddsMaker.Stop();
            Assert.Equal(OddsMakerDisposition.Done, unstarted.OddsMaker.OddsMakerDisposition);
            Assert.False(unstarted.OddsMaker.CanStart());
            Assert.Empty(unstarted.Statuses);
        }

        [Fact]
        public void SavedRequestLoadsBackTheSame()
        {
            // Every property gets a non-default value, so a field that Save skips or Load misreads
            // shows up as a mismatch.
            var request = new OddsMakerRequest
            {
                SuccessDirectionUp = false, SuccessTypePercent = true, SuccessMinMove = 0.25, EntryTimeStart = 5, EntryTimeEnd = 60,
                TimeoutType = TimeoutType.FutureClose, BeforeCloseMinutes = 3, TimeoutMinutes = 45, AtOpenDays = 2, AtCloseDays = 4,
                DaysOfTest = 20, SkipDays = 2, ProfitTarget = 1.5, StopLoss = 0.75, TargetFilter = "TF", UseTargetFilter = true,
                StopFilter = "SF", UseStopFilter = true, StopLossWiggle = true, EntryCondition = "form=1&MinPrice=5",
                ExitConditionType = ExitConditionType.TrailingPercent, ExitConditionTrailingStop = 2.5, ExitConditionAlert = "NHP",
                Location = SelectedLocation.Canada, RequestCsvFile = false, ColumnConfig = OddsMakerColumnConfiguration.Favorites
            };
            var document = new XmlDocument();
            XmlNode root = document.AppendChild(document.CreateElement("WINDOW"));
            request.Save(root);
            var loaded = new OddsMakerRequest();
            loaded.Load(root);
            // Reflection compares every public property, so a property added to the class later is
            // covered without changing the test.
            foreach (var property in typeof(OddsMakerRequest).GetProperties())
                Assert.Equal(property.GetValue(request), property.GetValue(loaded));
        }

        /// <summary>
        /// Creates and pays for the given account, connects a new ConnectionMaster and waits for a
        /// good login; the caller owns and disposes it.
        /// </summary>
        private ConnectionMaster PaidMaster(string user)
        {
            _fixture.Server.AddAccount(user, "pw");
            _fixture.Server.MarkPaid(user);
            ConnectionMaster master = _fixture.Connect(user, "pw");
            Assert.True(ServerFixture.WaitFor(() => master.LoginManager.AccountStatus == AccountStatus.Good));
            return master;
        }

        /// <summary>Runs one Money Machine call and waits for the JSON that its callback gets.</summary>
        private static string Call(Action<Action<string>> call)
        {
            // The callback sets reply; WaitFor polls until it is non-null, so a callback given
            // null would look like no answer and fail after the timeout.
            string reply = null;
            call(json => reply = json);
            Assert.True(ServerFixture.WaitFor(() => reply != null));
            return reply;
        }

        private static MoneyMachineProfile Profile(string json)
        {
            // Unwraps the reply's root object; Profile is null when the server answers without a
            // profile, as for an unknown id.
            return JsonConvert.DeserializeObject<MoneyMachineProfileRoot>(json).Profile;
        }

        [Fact]
        public void MoneyMachineProfilesAreAddedReadUpdatedAndDeleted()
        {
            using (ConnectionMaster master = PaidMaster("mm"))
            {
                MoneyMachineManager manager = master.MoneyMachineManager;
                MoneyMachineProfile first = Profile(Call(back => manager.AddProfile("paper", "U1", "Scalp", "fast", true, "{\"risk\":1,\"note\":\"café\"}", back)));
                // Settings comes back as base64 of the UTF-8 bytes, so decoding shows the accented
                // text survived the trip.
                Assert.Equal("{\"risk\":1,\"note\":\"café\"}", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)first.Settings)));
                MoneyMachineProfile second = Profile(Call(back => manager.AddProfile("ib", "U2", "Swing", "slow", null, "{\"risk\":2}", back)));
                Assert.Equal("Swing", Profile(Call(back => manager.GetProfile(second.Id.ToString(), back))).Name);
                MoneyMachineProfile updated = Profile(Call(back => manager.UpdateProfile(second.Id.ToString(), "ib", "U2", "Swing 2", "slower", true, "{\"risk\":3,\"note\":\"été\"}", back)));
                Assert.Equal("{\"risk\":3,\"note\":\"été\"}", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)updated.Settings)));

                GlobalDataSettings.LoadMoneyMachineProfiles(Call(back => manager.GetAllProfiles(back)));
                Assert.Equal(new[] { "Scalp", "Swing 2" }, GlobalDataSettings.MoneyMachineProfilesRoot.Profiles.Select(profile => profile.Name));
                // The first profile was added as default and the second was later updated with
                // true; only the second is default now, so setting one clears the other.
                Assert.Equal(new[] { false, true }, GlobalDataSettings.MoneyMachineProfilesRoot.Profiles.Select(profile => profile.IsDefault));
                // Marks the given id as default in the loaded list and clears the flag on the
                // rest: false, true becomes true, false.
                GlobalDataSettings.UpdateMoneyMachineProfilesDefault(first.Id);
                Assert.Equal(new[] { true, false }, GlobalDataSettings.MoneyMachineProfilesRoot.Profiles.Select(profile => profile.IsDefault));

                // Delete answers with the profile it removed.
                Assert.Equal(first.Id, Profile(Call(back => manager.DeleteProfile(first.Id.ToString(), back))).Id);
                GlobalDataSettings.LoadMoneyMachineProfiles(Call(back => manager.GetAllProfiles(back)));
                Assert.Equal(second.Id, GlobalDataSettings.MoneyMachineProfilesRoot.Profiles.Single().Id);
            }
        }

        [Fact]
        public void UnknownProfileIdAnswersNoProfileAndLeavesNoDefault()
        {
            using (ConnectionMaster master = PaidMaster("mm-unknown"))
            {
                MoneyMachineManager manager = master.MoneyMachineManager;
                Call(back => manager.AddProfile("paper", "U1", "Only", "", true, "{}", back));
                // For id 99 each call still answers, with a null Profile, so Call returns instead
                // of timing out.
                Assert.Null(Profile(Call(back => manager.GetProfile("99", back))));
                Assert.Null(Profile(Call(back => manager.UpdateProfile("99", "paper", "U1", "X", "", true, "{}", back))));
                Assert.Null(Profile(Call(back => manager.DeleteProfile("99", back))));
                GlobalDataSettings.LoadMoneyMachineProfiles(Call(back => manager.GetAllProfiles(back)));
                Assert.Equal("Only", GlobalDataSettings.MoneyMachineProfilesRoot.Profiles.Single().Name);
                // An id matching no profile leaves none marked default, clearing the flag that
                // "Only" had.
                GlobalDataSettings.UpdateMoneyMachineProfilesDefault(99);
                Assert.False(GlobalDataSettings.MoneyMachineProfilesRoot.Profiles.Single().IsDefault);
            }
        }
    }
}
