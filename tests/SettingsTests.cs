/*
 * Builds a SETTINGS document by hand, feeds it to GlobalDataSettings.LoadGlobalSettings, and reads
 * the static results back section by section. The sections cover grid and column layouts,
 * performance-monitor profiles, dock panel and stock race settings, Money Machine trading rules
 * and the TradeWave label. The Settings helper takes the performance-monitor profile name as a
 * parameter. One test passes this machine's own profile name and another passes a name that
 * matches nothing, so the loader falls back to DEFAULT. Because the settings are static and
 * shared, each test clears PerformanceMonitorSettings before loading.
 */
using System;
using System.Linq;
using System.Xml;
using CyleNia.ZenbeLio;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J27 global settings.</summary>
    [Collection("Server")]
    public class SettingsTests
    {
        /// <summary>
        /// Needed for the HTTP port that the race image URL points at.
        /// </summary>
        private readonly ServerFixture _fixture;

        public SettingsTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// CONFIG holds a double-escaped ampersand: XML parsing turns &amp;amp;amp; into &amp;amp;,
        /// and the loader must decode that once more to get form=1&amp;sort=MaxFCP. USE_TRADEWAVE
        /// uses "True" while other flags use "true"; both must read as true.
        /// </summary>
        private const string Rule = "<RULE NAME=\"momentum\" TITLE=\"Momentum\" FILTER_CODE=\"FCP\" CONFIG=\"form=1&amp;amp;sort=MaxFCP\" " +
            "ENTRY_SYMBOL_POSITIONS=\"2\" MAX_SYMBOL_POSITIONS=\"5\" MANUAL_EXIT_REENTRY_TIMEOUT_MINUTES=\"15\" USE_TRADEWAVE=\"True\" " +
            "TRADEWAVE_TIME_FRAME=\"5\" TRADEWAVE_CLOSE_ABOVE_TOP=\"true\" TRADEWAVE_CLOSE_ABOVE_BOTTOM=\"false\" " +
            "TRADEWAVE_EXCLUDE_DISTANCE_ABOVE_TOP_PERCENT=\"3\" TRADEWAVE_EXCLUDE_DISTANCE_BETWEEN_BANDS=\"0.5\" TRADEWAVE_CLOSE_BELOW_TOP=\"false\" " +
            "TRADEWAVE_CLOSE_BELOW_BOTTOM=\"true\" PRICE_DROP_BUFFER_PERCENT=\"4\" PRICE_DROP_MINIMUM_DOLLARS=\"0.25\" " +
            "FORCED_PRICE_DROP_BUFFER_PERCENT=\"6\" FORCED_PRICE_DROP_MINIMUM_DOLLARS=\"0.75\" FORCED_EXIT_REENTRY_TIMEOUT_MINUTES=\"30\" " +
            "TRADEWAVE_REENTRY_TIMEOUT_MINUTES=\"10\" RANK_ADJUSTMENT_MINUTES=\"20\" RANK_ADJUSTMENT_POSITIONS=\"3\" PROTECTIVE_STOP_REVERSE=\"true\" " +
            "PROTECTIVE_STOP_REVERSE_TIMES=\"2\" TRAILING_STOP_PRICE_INCREASE_ACTIVATION_PERCENT=\"7\" TRAILING_STOP_INITIAL_PERCENT=\"8\" " +
            "TRAILING_STOP_PRICE_INCREASE_ADJUST_PERCENT=\"9\" TRAILING_STOP_TIGHTEN_PERCENT=\"1.5\" TRAILING_STOP_MINIMUM_PERCENT=\"2\" " +
            "TRAILING_STOP_REVERSE=\"false\" TRAILING_STOP_REVERSE_TIMES=\"1\" TRAILING_STOP_SYMBOL_POSITIONS=\"4\" TRAILING_STOP_PULLBACK_PERCENT=\"5\" " +
            "RE_ENTRY_ABOVE_EXIT_PRICE_PERCENT=\"1\" RE_ENTRY_EXCEEDS_MAX_POSITIONS=\"true\" USE_PRICE_ALERTS_FOR_ENTRY=\"true\" USE_ALERTS_FOR_ENTRY=\"false\" " +
            "USE_RACE_FOR_ENTRY=\"true\" USE_RACE_FOR_EXIT=\"false\" RACE_DEFAULT=\"true\" CLOUD_LINK=\"cloud-7\" AUTO_ADD_MANUAL_POSITIONS=\"true\"/>";

        /// <summary>
        /// The profile argument is written as the first P element, ahead of DEFAULT. ALERTS has its
        /// own grid item and "*" serves every other form type. WINDOW_SETTINGS_SYMBOLPLUS gives Vol
        /// a second width, 75 against 60. The race image is served by the fixture's HTTP port.
        /// </summary>
        private XmlElement Settings(string profile)
        {
            return new XmlDocument { InnerXml =
                "<SETTINGS><WINDOW_SETTINGS>" +
                  "<ITEM FORM_TYPE=\"ALERTS\"><DATAGRID_SETTINGS FILL_MODE=\"SETCOLUMNSEVENLY\"/><COLUMN_SETTINGS>" +
                    "<C CODE=\"Price\" DISPLAY_NAME=\"Last\" PREFERRED_WIDTH=\"90\" MINIMUM_WIDTH=\"30\" FORMAT=\"2\" FILL_MODE=\"1\" MAXIMUM_WIDTH=\"200\"/>" +
                    "<C CODE=\"Vol\" PREFERRED_WIDTH=\"60\"/></COLUMN_SETTINGS></ITEM>" +
                  "<ITEM FORM_TYPE=\"*\"><DATAGRID_SETTINGS FILL_MODE=\"NONE\"/><COLUMN_SETTINGS><C CODE=\"D_Name\" PREFERRED_WIDTH=\"150\"/></COLUMN_SETTINGS></ITEM>" +
                "</WINDOW_SETTINGS><WINDOW_SETTINGS_SYMBOLPLUS>" +
                  "<ITEM FORM_TYPE=\"ALERTS\"><COLUMN_SETTINGS><C CODE=\"Vol\" PREFERRED_WIDTH=\"75\"/></COLUMN_SETTINGS></ITEM>" +
                "</WINDOW_SETTINGS_SYMBOLPLUS>" +
                "<PERFORMANCE_MONITOR_SETTINGS SEND_TO_SERVER=\"1\" SEND_SECONDS=\"60\" SEND_THRESHOLD=\"warning\">" +
                  "<P PROFILE=\"" + profile + "\"><M TYPE=\"CPU\" WARNING_THRESHOLD=\"50\" CRITICAL_THRESHOLD=\"80\" INFO_URL=\"about:cpu\"/></P>" +
                  "<P PROFILE=\"DEFAULT\"><M TYPE=\"CPU\" WARNING_THRESHOLD=\"70\" CRITICAL_THRESHOLD=\"90\"/><M TYPE=\"GRIDS\" GRIDS_WARNING_THRESHOLD=\"10\"/></P>" +
                "</PERFORMANCE_MONITOR_SETTINGS>" +
                "<DOCK_PANEL_SETTINGS INSTRUCTIONS_URL=\"about:help\"/>" +
                "<STOCK_RACE_SETTINGS RACE_LANE_THRESOLD=\"4\" RACE_URL=\"about:race\">" +
                  "<SETUP NAME=\"gappers\" IMAGE_URL=\"http://127.0.0.1:" + _fixture.Server.HttpPort + "/images/gappers.gif\" CONFIG=\"a&amp;amp;b\"/></STOCK_RACE_SETTINGS>" +
                "<AUTO_PROFIT_LOSS_SETTINGS PAPER_TRADING_ONLY=\"false\" ACCOUNT_CODES=\"A1, B2\">" + Rule + "</AUTO_PROFIT_LOSS_SETTINGS>" +
                "<TRADEWAVE_LABEL VALUE=\"Wave\"/></SETTINGS>" }.DocumentElement;
        }

        [Fact]
        public void LoadGlobalSettingsFillsEverySection()
        {
            // The profile is the processor count, a colon and a number with two decimals, for
            // example "8:3.20"; passing it back into the document makes the first P match this
            // machine.
            string profile = GlobalDataSettings.GetPerformanceMonitorProfile();
            Assert.Matches("^" + Environment.ProcessorCount + @":\d+\.\d\d$", profile);
            // Clearing first keeps profile settings from an earlier load in this process from
            // leaking into the assertions.
            GlobalDataSettings.PerformanceMonitorSettings.Clear();
            GlobalDataSettings.LoadGlobalSettings(Settings(profile));

            Assert.Equal("SETCOLUMNSEVENLY", GlobalDataSettings.GetDataGridSetting("ALERTS").FillMode);
            // TOPLIST has no item of its own, so it falls back to the "*" item and gets NONE.
            Assert.Equal("NONE", GlobalDataSettings.GetDataGridSetting("TOPLIST").FillMode);
            // 75 rather than 60: the SYMBOLPLUS entry for ALERTS Vol replaces the main one.
            Assert.Equal(75, GlobalDataSettings.GetDataGridColumnSetting("ALERTS", "Vol").PreferredWidth);
            Assert.Equal(150, GlobalDataSettings.GetDataGridColumnSetting("TOPLIST", "D_Name").PreferredWidth);
            // An unknown column yields a setting object with a null Code rather than null itself.
            Assert.Null(GlobalDataSettings.GetDataGridColumnSetting("ALERTS", "Nothing").Code);
            // The column's own DESCRIPTION and FORMAT "4" are replaced by the ALERTS Price
            // settings: Last, format 2, width 90, maximum 200.
            var column = new ColumnInfo(new XmlDocument { InnerXml = "<c_Price CODE=\"Price\" DESCRIPTION=\"Price\" FORMAT=\"4\"/>" }.DocumentElement, "ALERTS");
            Assert.Equal("Last", column.Description);
            Assert.Equal("2", column.Format);
            Assert.Equal(90, column.PreferredWidth);
            Assert.Equal(200, column.MaximumWidth);

            Assert.Equal(profile, GlobalDataSettings.PerformanceMonitorProfile);
            Assert.True(GlobalDataSettings.SendPerformanceDataToServer);
            // The machine profile matched, so CPU warns at 50 instead of DEFAULT's 70. GRIDS is
            // null because only the matched profile is used, not merged with DEFAULT.
            Assert.Equal(50, GlobalDataSettings.GetPerformanceMonitorSetting("CPU").WarningThreshold);
            Assert.Null(GlobalDataSettings.GetPerformanceMonitorSetting("GRIDS"));
            // Scaling by 2 doubles the thresholds: CPU critical 80 becomes 160.
            GlobalDataSettings.AdjustPerformanceMonitorSettings(2);
            Assert.Equal(160, GlobalDataSettings.GetPerformanceMonitorSetting("CPU").CriticalThreshold);

            Assert.Equal("about:help", GlobalDataSettings.DockPanelInstructionsURL);
            Assert.Equal(4, GlobalDataSettings.RaceLaneThreshold);
            var race = GlobalDataSettings.RaceSetups.Single(setup => setup.Name == "gappers");
            // As with the rule CONFIG, a&amp;amp;b ends up as a&b.
            Assert.Equal("a&b", race.Config);
            // The image is fetched over HTTP after loading, so the test polls for it.
            Assert.True(ServerFixture.WaitFor(() => race.Image != null));
            // The image is scaled so its longer side is exactly 32 and neither side exceeds 32.
            Assert.True(race.Image.Width <= 32 && race.Image.Height <= 32 && Math.Max(race.Image.Width, race.Image.Height) == 32);

            Assert.False(GlobalDataSettings.MoneyMachinePaperTradingOnly);
            // The document has no attribute for this setting, yet it reads true.
            Assert.True(GlobalDataSettings.MoneyMachineOneSessionOnly);
            // "A1, B2" is split on commas with the spaces trimmed.
            Assert.Equal(new[] { "A1", "B2" }, GlobalDataSettings.MoneyMachineAccountCodes);
            var rule = GlobalDataSettings.MoneyMachineTradingRules.Single(r => r.RuleName == "momentum");
            Assert.Equal("form=1&sort=MaxFCP", rule.Config);
            Assert.Equal(5, rule.MaxSymbolPositions);
            Assert.True(rule.UseTradeWave);
            // Rule amounts are read as decimals, so 0.5, 0.75 and 1.5 compare exactly.
            Assert.Equal(0.5m, rule.TradeWaveExcludeDistanceBetweenBands);
            Assert.Equal(0.75m, rule.ForcedPriceDropMinimumDollars);
            Assert.Equal(1.5m, rule.TrailingStopTightenPercent);
            Assert.True(rule.CloudLink == "cloud-7" && rule.RaceDefault && rule.AutoAddManualPositions && !rule.UseAlertsForEntry);
            Assert.Equal("Wave", GlobalDataSettings.TradeWaveLabel);
        }

        [Fact]
        public void UnknownMachineProfileFallsBackToDefaultAndBadRuleFails()
        {
            GlobalDataSettings.PerformanceMonitorSettings.Clear();
            // "999:1.00" names no P element here, so the loader picks DEFAULT: CPU warns at 70 and
            // GRIDS appears with 10.
            GlobalDataSettings.LoadGlobalSettings(Settings("999:1.00"));
            Assert.Equal("DEFAULT", GlobalDataSettings.PerformanceMonitorProfile);
            Assert.Equal(70, GlobalDataSettings.GetPerformanceMonitorSetting("CPU").WarningThreshold);
            Assert.Equal(10, GlobalDataSettings.GetPerformanceMonitorSetting("GRIDS").GridsWarningThreshold);

            var settings = Settings("DEFAULT");
            // With MAX_SYMBOL_POSITIONS removed from the rule, loading fails with FormatException
            // instead of using a default.
            var rule = (XmlElement)settings.SelectSingleNode("AUTO_PROFIT_LOSS_SETTINGS/RULE");
            rule.RemoveAttribute("MAX_SYMBOL_POSITIONS");
            Assert.Throws<FormatException>(() => GlobalDataSettings.LoadGlobalSettings(settings));
        }
    }
}
