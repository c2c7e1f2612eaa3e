/*
 * Loads application-wide settings from an XML settings node into static lists and fields that the
 * rest of the program reads: grid and column layouts per form type, performance-monitor thresholds
 * chosen by a hardware profile string, stock race setups and automated trading rules.
 * LoadGlobalSettings walks each known section and hands its child nodes to an Add method. That
 * method updates the entry with the same key or appends a new one, so repeated loads merge rather
 * than replace. The Get methods look entries up by key, and the grid ones fall back to a "*" form
 * type and then to an empty object. Race setup images download on background tasks that share the
 * RaceSetups list under a lock, and trading profiles arrive separately as JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public static class GlobalDataSettings
    {
        /// <summary>
        /// Column layouts keyed by FormType plus Code; an entry whose FormType is "*" is the
        /// fallback that GetDataGridColumnSetting uses for any form.
        /// </summary>
        public static List<DataGridColumnSetting> DataGridColumnSettings = new List<DataGridColumnSetting>();
        /// <summary>
        /// Grid-wide settings keyed by FormType alone, with a "*" entry read by GetDataGridSetting
        /// as the fallback.
        /// </summary>
        public static List<DataGridSetting> DataGridSettings = new List<DataGridSetting>();
        /// <summary>
        /// Thresholds keyed by Type, filled from the one profile that matches the hardware string
        /// or, failing that, from the DEFAULT profile.
        /// </summary>
        public static List<PerformanceMonitorSetting> PerformanceMonitorSettings = new List<PerformanceMonitorSetting>();
        /// <summary>
        /// These three keep their defaults unless a PERFORMANCE_MONITOR_SETTINGS node is present;
        /// SendPerformanceDataThreshold is kept as raw text.
        /// </summary>
        public static bool SendPerformanceDataToServer = false;
        public static int SendPerformanceDataSeconds = 0;
        public static string SendPerformanceDataThreshold = "";
        /// <summary>
        /// Holds "processors:GB" from GetPerformanceMonitorProfile, or "DEFAULT" when no monitor
        /// settings matched that string.
        /// </summary>
        public static string PerformanceMonitorProfile;
        /// <summary>
        /// Changed only by DOCK_PANEL_SETTINGS; the current value is passed as the fallback for a
        /// missing attribute, so these initial values stay when the attribute is absent.
        /// </summary>
        public static string DockPanelInstructionsURL = "";
        public static string DockPanelInstructionsTitle = "Instructions";
        public static bool ShowNewOrderEntryControl = true;

        /// <summary>
        /// Keyed by Name and searched by background image downloads as well as by the loading
        /// thread, so additions happen under a lock on this list.
        /// </summary>
        public static List<RaceSetup> RaceSetups = new List<RaceSetup>();
        /// <summary>
        /// Read from the RACE_LANE_THRESOLD attribute of STOCK_RACE_SETTINGS; stays 0 when that
        /// node is absent.
        /// </summary>
        public static int RaceLaneThreshold = 0;
        public static string RaceURL;
        public static bool RaceBrowserMode = true;

        /// <summary>
        /// Both default to true and stay true unless AUTO_PROFIT_LOSS_SETTINGS gives text other
        /// than "true" in any casing.
        /// </summary>
        public static bool MoneyMachinePaperTradingOnly = true;
        public static bool MoneyMachineOneSessionOnly = true;
        /// <summary>
        /// Replaced wholesale on each load, unlike the keyed lists, which are merged.
        /// </summary>
        public static List<string> MoneyMachineAccountCodes = new List<string>();
        /// <summary>
        /// Keyed by RuleName; a rule node with an existing name overwrites every field of that
        /// rule.
        /// </summary>
        public static List<MoneyMachineTradingRule> MoneyMachineTradingRules = new List<MoneyMachineTradingRule>();
        /// <summary>
        /// Null until LoadMoneyMachineProfiles runs, and UpdateMoneyMachineProfilesDefault reads
        /// through it.
        /// </summary>
        public static MoneyMachineProfilesRoot MoneyMachineProfilesRoot;

        /// <summary>
        /// Default label, replaced by the VALUE attribute of a TRADEWAVE_LABEL node.
        /// </summary>
        public static string TradeWaveLabel = "TI Wave";

        /// <summary>
        /// Every section is optional and read only when its node exists; a missing section leaves
        /// the matching fields and lists as they were, including entries from any earlier call.
        /// </summary>
        public static void LoadGlobalSettings(XmlNode settings)
        {
            XmlNode windowSettings = settings.Node("WINDOW_SETTINGS");
            if (windowSettings != null)
            {
                // Each child describes one form type, and both its grid settings and its column
                // settings are stored under that FORM_TYPE, which is empty text when the attribute
                // is missing.
                foreach (XmlNode item in windowSettings.ChildNodes)
                {
                    string formType = item.Property("FORM_TYPE", "");

                    XmlNode dataGridSetting = item.Node("DATAGRID_SETTINGS");
                    if (dataGridSetting != null)
                    {
                        AddDataGridSetting(formType, dataGridSetting);
                    }

                    XmlNode columnSettings = item.Node("COLUMN_SETTINGS");
                    if (columnSettings != null)
                    {
                        foreach (XmlNode column in columnSettings.ChildNodes)
                        {
                            AddDataGridColumnSetting(formType, column);
                        }
                    }
                }
            }

            // Read with the same logic after WINDOW_SETTINGS, so an entry here with the same
            // FORM_TYPE, or the same FORM_TYPE and CODE, overwrites the values loaded above.
            XmlNode symbolPlusSettings = settings.Node("WINDOW_SETTINGS_SYMBOLPLUS");
            if (symbolPlusSettings != null)
            {
                foreach (XmlNode item in symbolPlusSettings.ChildNodes)
                {
                    string formType = item.Property("FORM_TYPE", "");

                    XmlNode dataGridSetting = item.Node("DATAGRID_SETTINGS");
                    if (dataGridSetting != null)
                    {
                        AddDataGridSetting(formType, dataGridSetting);
                    }

                    XmlNode columnSettings = item.Node("COLUMN_SETTINGS");
                    if (columnSettings != null)
                    {
                        foreach (XmlNode column in columnSettings.ChildNodes)
                        {
                            AddDataGridColumnSetting(formType, column);
                        }
                    }
                }
            }

            // The profile string must exist before the section is scanned, because child nodes are
            // chosen by comparing their PROFILE attribute with it; the WMI query runs even when
            // the section is absent.
            PerformanceMonitorProfile = GetPerformanceMonitorProfile();

            XmlNode performanceMonitorSettings = settings.Node("PERFORMANCE_MONITOR_SETTINGS");
            if (performanceMonitorSettings != null)
            {
                // These are read whether or not any profile matches, and each keeps its typed
                // default when its attribute is absent.
                SendPerformanceDataToServer = performanceMonitorSettings.Property("SEND_TO_SERVER", false);
                SendPerformanceDataSeconds = performanceMonitorSettings.Property("SEND_SECONDS", 0);
                SendPerformanceDataThreshold = performanceMonitorSettings.Property("SEND_THRESHOLD", "");

                // Only the first child whose PROFILE equals the string exactly is used; for
                // example "8:16.00" does not match a PROFILE of "8:16".
                foreach (XmlNode item in performanceMonitorSettings.ChildNodes)
                {
                    if (item.Property("PROFILE", "") == PerformanceMonitorProfile)
                    {
                        foreach (XmlNode performanceMonitor in item.ChildNodes)
                        {
                            AddPerformanceMonitorSetting(performanceMonitor);
                        }
                        break;
                    }
                }

                // The count includes entries left from an earlier load, so the DEFAULT fallback
                // runs only while the list is still empty. If no child matches the hardware
                // string, the profile becomes DEFAULT and the DEFAULT child's monitors load; if
                // there is no DEFAULT child either, the list stays empty while the profile name
                // still reads DEFAULT.
                if (PerformanceMonitorSettings.Count == 0)
                {
                    PerformanceMonitorProfile = "DEFAULT";

                    foreach (XmlNode item in performanceMonitorSettings.ChildNodes)
                    {
                        if (item.Property("PROFILE", "") == "DEFAULT")
                        {
                            foreach (XmlNode performanceMonitor in item.ChildNodes)
                            {
                                AddPerformanceMonitorSetting(performanceMonitor);
                            }
                            break;
                        }
                    }
                }
            }

            XmlNode dockPanelSettings = settings.Node("DOCK_PANEL_SETTINGS");
            if (dockPanelSettings != null)
            {
                DockPanelInstructionsURL = dockPanelSettings.Property("INSTRUCTIONS_URL", DockPanelInstructionsURL);
                DockPanelInstructionsTitle = dockPanelSettings.Property("INSTRUCTIONS_TITLE", DockPanelInstructionsTitle);
            }

            XmlNode raceSettings = settings.Node("STOCK_RACE_SETTINGS");
            if (raceSettings != null)
            {
                RaceLaneThreshold = raceSettings.Property("RACE_LANE_THRESOLD", 0);
                RaceURL = raceSettings.Property("RACE_URL", "");
                
                // Every child is treated as a race setup, and a name not seen before also starts
                // an image download.
                foreach (XmlNode item in raceSettings.ChildNodes)
                {
                    AddRaceSetup(item);
                }
            }

            XmlNode autoProfitLossSettings = settings.Node("AUTO_PROFIT_LOSS_SETTINGS");
            if (autoProfitLossSettings != null)
            {
                // Case-insensitive test: "True" or "TRUE" gives true, and any other text such as
                // "yes" or "1" gives false.
                MoneyMachinePaperTradingOnly = autoProfitLossSettings.Property("PAPER_TRADING_ONLY", "true").ToLower() == "true";
                MoneyMachineOneSessionOnly = autoProfitLossSettings.Property("ONE_SESSION_ONLY", "true").ToLower() == "true";
                // Example: "A1, B2 ,C3" becomes A1, B2 and C3. An empty attribute yields a list
                // holding one empty string, not an empty list.
                MoneyMachineAccountCodes = autoProfitLossSettings.Property("ACCOUNT_CODES", "").Split(',').Select(code => code.Trim()).ToList();

                // Each child is a trading rule, merged by NAME into MoneyMachineTradingRules.
                foreach (XmlNode item in autoProfitLossSettings.ChildNodes)
                {
                    AddMoneyMachineTradingRule(item);
                }
            }

            XmlNode tradeWaveLabelSettings = settings.Node("TRADEWAVE_LABEL");
            if (tradeWaveLabelSettings != null)
            {
                TradeWaveLabel = tradeWaveLabelSettings.Property("VALUE", TradeWaveLabel);
            }

            // Set unconditionally, so every load resets it to true whatever the settings contain.
            ShowNewOrderEntryControl = true;
        }

        /// <summary>
        /// Merges by FormType: an existing entry keeps its identity and only FillMode is replaced,
        /// so objects already returned by GetDataGridSetting see the new value.
        /// </summary>
        private static void AddDataGridSetting(string formType, XmlNode setting)
        {
            string fillMode = setting.Property("FILL_MODE", "");

            DataGridSetting dataGridSetting = DataGridSettings.Find(x => x.FormType == formType);
            if (dataGridSetting != null)
            {
                dataGridSetting.FillMode = fillMode;
            }
            else
            {
                DataGridSettings.Add(new DataGridSetting()
                {
                    FormType = formType,
                    FillMode = fillMode,
                });
            }
        }

        private static void AddDataGridColumnSetting(string formType, XmlNode setting)
        {
            string code = setting.Property("CODE", "");
            // DisplayName and Format fall back to null rather than empty text when their
            // attributes are absent.
            string displayName = setting.Property("DISPLAY_NAME", (string)null);
            int preferredWidth = setting.Property("PREFERRED_WIDTH", 0);
            int minimumWidth = setting.Property("MINIMUM_WIDTH", 0);
            string format = setting.Property("FORMAT", (string)null);
            bool fillMode = setting.Property("FILL_MODE", false);
            int maximumWidth = setting.Property("MAXIMUM_WIDTH", 0);

            // On an update every field is overwritten, including those whose attributes are
            // absent, which take the defaults above; for example a later node without
            // PREFERRED_WIDTH sets the width back to 0.
            DataGridColumnSetting dataGridColumnSetting = DataGridColumnSettings.Find(x => x.FormType == formType && x.Code == code);
            if (dataGridColumnSetting != null)
            {
                dataGridColumnSetting.DisplayName = displayName;
                dataGridColumnSetting.PreferredWidth = preferredWidth;
                dataGridColumnSetting.MinimumWidth = minimumWidth;
                dataGridColumnSetting.Format = format;
                dataGridColumnSetting.FillMode = fillMode;
                dataGridColumnSetting.MaximumWidth = maximumWidth;
            }
            else
            {
                DataGridColumnSettings.Add(new DataGridColumnSetting()
                {
                    FormType = formType,
                    Code = code,
                    DisplayName = displayName,
                    PreferredWidth = preferredWidth,
                    MinimumWidth = minimumWidth,
                    Format = format,
                    FillMode = fillMode,
                    MaximumWidth = maximumWidth
                });
            }
        }

        /// <summary>
        /// Lookup order is the exact FormType, then the "*" entry, then a new empty DataGridSetting
        /// that is not added to the list. The result is never null, but changes made to that last
        /// fallback object are not kept.
        /// </summary>
        public static DataGridSetting GetDataGridSetting(string formType)
        {
            DataGridSetting dataGridSetting = DataGridSettings.Find(x => x.FormType == formType);
            if (dataGridSetting == null)
            {
                dataGridSetting = DataGridSettings.Find(x => x.FormType == "*");
                if (dataGridSetting == null)
                {
                    dataGridSetting = new DataGridSetting();
                }
            }
            return dataGridSetting;
        }

        /// <summary>
        /// Same fallback chain as GetDataGridSetting, with Code matched at each step: for form "X"
        /// and code "Price", an entry ("X","Price") wins, then ("*","Price"), and a ("*","Other")
        /// entry is never used. The final new instance has null FormType and Code.
        /// </summary>
        public static DataGridColumnSetting GetDataGridColumnSetting(string formType, string code)
        {
            DataGridColumnSetting dataGridColumnSetting = DataGridColumnSettings.Find(x => x.FormType == formType && x.Code == code);
            if (dataGridColumnSetting == null)
            {
                dataGridColumnSetting = DataGridColumnSettings.Find(x => x.FormType == "*" && x.Code == code);

                if (dataGridColumnSetting == null)
                {
                    dataGridColumnSetting = new DataGridColumnSetting();
                }
            }
            return dataGridColumnSetting;
        }

        /// <summary>
        /// Merges by Type within the list, so when the chosen profile lists the same Type twice,
        /// the later node's values replace the earlier ones.
        /// </summary>
        private static void AddPerformanceMonitorSetting(XmlNode setting)
        {
            string type = setting.Property("TYPE", "");
            int warningThreshold = setting.Property("WARNING_THRESHOLD", 0);
            int criticalThreshold = setting.Property("CRITICAL_THRESHOLD", 0);
            int gridsWarningThreshold = setting.Property("GRIDS_WARNING_THRESHOLD", 0);
            int gridsCriticalThreshold = setting.Property("GRIDS_CRITICAL_THRESHOLD", 0);
            int rowsWarningThreshold = setting.Property("ROWS_WARNING_THRESHOLD", 0);
            int rowsCriticalThreshold = setting.Property("ROWS_CRITICAL_THRESHOLD", 0);
            string infoURL = setting.Property("INFO_URL", "");

            PerformanceMonitorSetting performanceMonitorSetting = PerformanceMonitorSettings.Find(x => x.Type == type);
            if (performanceMonitorSetting != null)
            {
                performanceMonitorSetting.WarningThreshold = warningThreshold;
                performanceMonitorSetting.CriticalThreshold = criticalThreshold;
                performanceMonitorSetting.GridsWarningThreshold = gridsWarningThreshold;
                performanceMonitorSetting.GridsCriticalThreshold = gridsCriticalThreshold;
                performanceMonitorSetting.RowsWarningThreshold = rowsWarningThreshold;
                performanceMonitorSetting.RowsCriticalThreshold = rowsCriticalThreshold;
                performanceMonitorSetting.InfoURL = infoURL;
            }
            else
            {
                PerformanceMonitorSettings.Add(new PerformanceMonitorSetting()
                {
                    Type = type,
                    WarningThreshold = warningThreshold,
                    CriticalThreshold = criticalThreshold,
                    GridsWarningThreshold = gridsWarningThreshold,
                    GridsCriticalThreshold = gridsCriticalThreshold,
                    RowsWarningThreshold = rowsWarningThreshold,
                    RowsCriticalThreshold = rowsCriticalThreshold,
                    InfoURL = infoURL
                });
            }
        }

        /// <summary>
        /// Unlike the grid getters there is no fallback: an unknown Type returns null.
        /// </summary>
        public static PerformanceMonitorSetting GetPerformanceMonitorSetting(string type)
        {
            return PerformanceMonitorSettings.Find(x => x.Type == type);
        }

        /// <summary>
        /// Multiplies every threshold in place, so calls compound: two calls with 2 leave values
        /// four times the loaded ones, while a reload of the same settings writes the loaded values
        /// back over them. Type and InfoURL are untouched.
        /// </summary>
        public static void AdjustPerformanceMonitorSettings(int adjustFactor)
        {
            foreach (var performanceMonitorSetting in PerformanceMonitorSettings)
            {
                performanceMonitorSetting.WarningThreshold *= adjustFactor;
                performanceMonitorSetting.CriticalThreshold *= adjustFactor;
                performanceMonitorSetting.GridsWarningThreshold *= adjustFactor;
                performanceMonitorSetting.GridsCriticalThreshold *= adjustFactor;
                performanceMonitorSetting.RowsWarningThreshold *= adjustFactor;
                performanceMonitorSetting.RowsCriticalThreshold *= adjustFactor;
            }
        }

        /// <summary>
        /// Builds "processors:memory", where memory is the sum of the Capacity of every
        /// Win32_PhysicalMemory instance in bytes, converted to GiB.
        /// </summary>
        public static string GetPerformanceMonitorProfile()
        {
            int processors = Environment.ProcessorCount;

            ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
            UInt64 memory = 0;

            foreach (ManagementObject memoryModule in s.Get())
            {
                // Capacity is summed module by module, so two 8 GiB modules add up to 17179869184
                // bytes.
                memory += Convert.ToUInt64(memoryModule.Properties["Capacity"].Value);
            }
            
            // 1073741824 is 2 to the 30th power, so bytes become GiB: 17179869184 bytes gives 16,
            // and with 8 processors the result is "8:16.00". ToString("N2") follows the current
            // culture, so the separators in the string compared with PROFILE depend on it; 1024
            // GiB gives "1,024.00" under en-US.
            double memoryGB = Math.Round(Convert.ToDouble(memory) / 1073741824.0, 2);

            return processors.ToString() + ":" + memoryGB.ToString("N2");
        }

        /// <summary>
        /// CONFIG and CLOUD_LINK are HTML-decoded, so entities such as &amp;amp; become literal
        /// characters, while NAME and IMAGE_URL are used as they stand.
        /// </summary>
        private static void AddRaceSetup(XmlNode setup)
        {
            string name = setup.Property("NAME", "");
            string imageURL = setup.Property("IMAGE_URL", "");
            string config = WebUtility.HtmlDecode(setup.Property("CONFIG", ""));
            string cloudLink = WebUtility.HtmlDecode(setup.Property("CLOUD_LINK", ""));

            // An existing setup gets new field values but no new download, so a changed IMAGE_URL
            // leaves the earlier Image in place.
            RaceSetup raceSetup = RaceSetups.Find(x => x.Name == name);
            if (raceSetup != null)
            {
                raceSetup.ImageURL = imageURL;
                raceSetup.Config = config;
                raceSetup.CloudLink = cloudLink;
            }
            else
            {
                // The download tasks search the list while this thread adds to it, so both lock it.
                lock (RaceSetups)
                    RaceSetups.Add(new RaceSetup()
                    {
                        Name = name,
                        ImageURL = imageURL,
                        Config = config,
                        CloudLink = cloudLink
                    });

                // The returned Task is not awaited, so loading continues while the download runs
                // on the thread pool, and Image is filled in later.
                LoadRaceSetupImage(name, imageURL);
            }
        }

        /// <summary>
        /// Looks the setup up again by name inside the task and downloads only while its Image is
        /// still null. Any exception from the download, decoding or resizing is caught inside the
        /// task and leaves Image null.
        /// </summary>
        private static async Task LoadRaceSetupImage(string name, string imageURL)
        {
            await Task.Run(() =>
            {
                try
                {
                    RaceSetup raceSetup;
                    lock (RaceSetups)
                        raceSetup = RaceSetups.Find(x => x.Name == name);
                    if ((raceSetup != null) && (raceSetup.Image == null))
                    {
                        using (var webclient = new WebClient())
                        {
                            // DownloadData blocks this pool thread until the whole response body
                            // has arrived, and network or HTTP errors surface as exceptions.
                            byte[] data = webclient.DownloadData(imageURL);

                            using (MemoryStream ms = new MemoryStream(data))
                            {
                                using (Image image = Image.FromStream(ms))
                                {
                                    // The image is scaled to fit inside 32x32 and keeps its aspect
                                    // ratio. The source image, its stream and the intermediate
                                    // Bitmap copy are all disposed once this block ends.
                                    using (var copy = new Bitmap(image))
                                        raceSetup.Image = ResizeImage(copy, new Size(32, 32));
                                }
                            }
                        }
                   }
                }
                catch (Exception e)
                {
                   e.ToString();
                }
            });
        }

        /// <summary>
        /// Reads every rule attribute first, then either overwrites all fields of the rule with the
        /// same NAME or appends a new rule.
        /// </summary>
        private static void AddMoneyMachineTradingRule(XmlNode rule)
        {
            string ruleName = rule.Property("NAME", "");
            string ruleTitle = rule.Property("TITLE", "");
            string filterCode = rule.Property("FILTER_CODE", "");
            string config = WebUtility.HtmlDecode(rule.Property("CONFIG", ""));
            // Convert.ToInt32 and Convert.ToDecimal throw FormatException on empty text and parse
            // with the current culture, so each numeric attribute that has an empty default needs
            // numeric text, or the exception leaves LoadGlobalSettings. Only the two
            // minimum-dollar values fall back to "0".
            int entrySymbolPositions = Convert.ToInt32(rule.Property("ENTRY_SYMBOL_POSITIONS", ""));
            int maxSymbolPositions = Convert.ToInt32(rule.Property("MAX_SYMBOL_POSITIONS", ""));
            int manualExitReentryTimeoutMinutes = Convert.ToInt32(rule.Property("MANUAL_EXIT_REENTRY_TIMEOUT_MINUTES", ""));
            // Flags with an empty default and flags defaulting to "false" behave the same way:
            // only "true" in any casing yields true.
            bool useTradeWave = rule.Property("USE_TRADEWAVE", "").ToLower() == "true";
            string tradeWaveTimeFrame = rule.Property("TRADEWAVE_TIME_FRAME", "");
            bool tradeWaveCloseAboveTop = rule.Property("TRADEWAVE_CLOSE_ABOVE_TOP", "").ToLower() == "true";
            bool tradeWaveCloseAboveBottom = rule.Property("TRADEWAVE_CLOSE_ABOVE_BOTTOM", "").ToLower() == "true";
            int tradeWaveExcludeDistanceAboveTopPercent = Convert.ToInt32(rule.Property("TRADEWAVE_EXCLUDE_DISTANCE_ABOVE_TOP_PERCENT", ""));
            decimal tradeWaveExcludeDistanceBetweenBands = Convert.ToDecimal(rule.Property("TRADEWAVE_EXCLUDE_DISTANCE_BETWEEN_BANDS", ""));
            bool tradeWaveCloseBelowTop = rule.Property("TRADEWAVE_CLOSE_BELOW_TOP", "").ToLower() == "true";
            bool tradeWaveCloseBelowBottom = rule.Property("TRADEWAVE_CLOSE_BELOW_BOTTOM", "").ToLower() == "true";
            int priceDropBufferPercent = Convert.ToInt32(rule.Property("PRICE_DROP_BUFFER_PERCENT", ""));
            decimal priceDropMinimumDollars = Convert.ToDecimal(rule.Property("PRICE_DROP_MINIMUM_DOLLARS", "0"));
            int forcedPriceDropBufferPercent = Convert.ToInt32(rule.Property("FORCED_PRICE_DROP_BUFFER_PERCENT", ""));
            decimal forcedPriceDropMinimumDollars = Convert.ToDecimal(rule.Property("FORCED_PRICE_DROP_MINIMUM_DOLLARS", "0"));
            int forcedExitReentryTimeoutMinutes = Convert.ToInt32(rule.Property("FORCED_EXIT_REENTRY_TIMEOUT_MINUTES", ""));
            int tradeWaveReentryTimeoutMinutes = Convert.ToInt32(rule.Property("TRADEWAVE_REENTRY_TIMEOUT_MINUTES", ""));
            int rankAdjustmentMinutes = Convert.ToInt32(rule.Property("RANK_ADJUSTMENT_MINUTES", ""));
            int rankAdjustmentPositions = Convert.ToInt32(rule.Property("RANK_ADJUSTMENT_POSITIONS", ""));
            bool protectiveStopReverse = rule.Property("PROTECTIVE_STOP_REVERSE", "").ToLower() == "true";
            int protectiveStopReverseTimes = Convert.ToInt32(rule.Property("PROTECTIVE_STOP_REVERSE_TIMES", ""));
            int trailingStopPriceIncreaseActivationPercent = Convert.ToInt32(rule.Property("TRAILING_STOP_PRICE_INCREASE_ACTIVATION_PERCENT", ""));
            int trailingStopInitialPercent = Convert.ToInt32(rule.Property("TRAILING_STOP_INITIAL_PERCENT", ""));
            int trailingStopPriceIncreaseAdjustPercent = Convert.ToInt32(rule.Property("TRAILING_STOP_PRICE_INCREASE_ADJUST_PERCENT", ""));
            decimal trailingStopTightenPercent = Convert.ToDecimal(rule.Property("TRAILING_STOP_TIGHTEN_PERCENT", ""));
            int trailingStopMinimumPercent = Convert.ToInt32(rule.Property("TRAILING_STOP_MINIMUM_PERCENT", ""));
            bool trailingStopReverse = rule.Property("TRAILING_STOP_REVERSE", "").ToLower() == "true";
            int trailingStopReverseTimes = Convert.ToInt32(rule.Property("TRAILING_STOP_REVERSE_TIMES", ""));
            int trailingStopSymbolPositions = Convert.ToInt32(rule.Property("TRAILING_STOP_SYMBOL_POSITIONS", ""));
            int trailingStopPullbackPercent = Convert.ToInt32(rule.Property("TRAILING_STOP_PULLBACK_PERCENT", ""));
            int reentryAboveExitPricePercent = Convert.ToInt32(rule.Property("RE_ENTRY_ABOVE_EXIT_PRICE_PERCENT", ""));
            bool reentryExceedsMaxPositions = rule.Property("RE_ENTRY_EXCEEDS_MAX_POSITIONS", "").ToLower() == "true";
            bool usePriceAlertsForEntry = rule.Property("USE_PRICE_ALERTS_FOR_ENTRY", "false").ToLower() == "true";
            bool useAlertsForEntry = rule.Property("USE_ALERTS_FOR_ENTRY", "false").ToLower() == "true";
            bool useRaceForEntry = rule.Property("USE_RACE_FOR_ENTRY", "false").ToLower() == "true";
            bool useRaceForExit = rule.Property("USE_RACE_FOR_EXIT", "false").ToLower() == "true";
            bool raceDefault = rule.Property("RACE_DEFAULT", "false").ToLower() == "true";
            string cloudLink = rule.Property("CLOUD_LINK", "");
            bool autoAddManualPositions = rule.Property("AUTO_ADD_MANUAL_POSITIONS", "false").ToLower() == "true";

            // Matched by RuleName only; an absent NAME gives empty text, so unnamed rules collapse
            // into one entry.
            MoneyMachineTradingRule moneyMachineTradingRule = MoneyMachineTradingRules.Find(x => x.RuleName == ruleName);

            if (moneyMachineTradingRule != null)
            {
                moneyMachineTradingRule.RuleTitle = ruleTitle;
                moneyMachineTradingRule.FilterCode = filterCode;
                moneyMachineTradingRule.Config = config;
                moneyMachineTradingRule.EntrySymbolPositions = entrySymbolPositions;
                moneyMachineTradingRule.MaxSymbolPositions = maxSymbolPositions;
                moneyMachineTradingRule.ManualExitReentryTimeoutMinutes = manualExitReentryTimeoutMinutes;
                moneyMachineTradingRule.UseTradeWave = useTradeWave;
                moneyMachineTradingRule.TradeWaveTimeFrame = tradeWaveTimeFrame;
                moneyMachineTradingRule.TradeWaveCloseAboveTop = tradeWaveCloseAboveTop;
                moneyMachineTradingRule.TradeWaveCloseAboveBottom = tradeWaveCloseAboveBottom;
                moneyMachineTradingRule.TradeWaveExcludeDistanceAboveTopPercent = tradeWaveExcludeDistanceAboveTopPercent;
                moneyMachineTradingRule.TradeWaveExcludeDistanceBetweenBands = tradeWaveExcludeDistanceBetweenBands;
                moneyMachineTradingRule.TradeWaveCloseBelowTop = tradeWaveCloseBelowTop;
                moneyMachineTradingRule.TradeWaveCloseBelowBottom = tradeWaveCloseBelowBottom;
                moneyMachineTradingRule.TradeWaveReentryTimeoutMinutes = tradeWaveReentryTimeoutMinutes;
                moneyMachineTradingRule.PriceDropBufferPercent = priceDropBufferPercent;
                moneyMachineTradingRule.PriceDropMinimumDollars = priceDropMinimumDollars;
                moneyMachineTradingRule.ForcedPriceDropBufferPercent = forcedPriceDropBufferPercent;
                moneyMachineTradingRule.ForcedPriceDropMinimumDollars = forcedPriceDropMinimumDollars;
                moneyMachineTradingRule.ForcedExitReentryTimeoutMinutes = forcedExitReentryTimeoutMinutes;
                moneyMachineTradingRule.RankAdjustmentMinutes = rankAdjustmentMinutes;
                moneyMachineTradingRule.RankAdjustmentPositions = rankAdjustmentPositions;
                moneyMachineTradingRule.ProtectiveStopReverse = protectiveStopReverse;
                moneyMachineTradingRule.ProtectiveStopReverseTimes = protectiveStopReverseTimes;
                moneyMachineTradingRule.TrailingStopPriceIncreaseActivationPercent = trailingStopPriceIncreaseActivationPercent;
                moneyMachineTradingRule.TrailingStopInitialPercent = trailingStopInitialPercent;
                moneyMachineTradingRule.TrailingStopPriceIncreaseAdjustPercent = trailingStopPriceIncreaseAdjustPercent;
                moneyMachineTradingRule.TrailingStopTightenPercent = trailingStopTightenPercent;
                moneyMachineTradingRule.TrailingStopMinimumPercent = trailingStopMinimumPercent;
                moneyMachineTradingRule.TrailingStopReverse = trailingStopReverse;
                moneyMachineTradingRule.TrailingStopReverseTimes = trailingStopReverseTimes;
                moneyMachineTradingRule.TrailingStopSymbolPositions = trailingStopSymbolPositions;
                moneyMachineTradingRule.TrailingStopPullbackPercent = trailingStopPullbackPercent;
                moneyMachineTradingRule.ReentryAboveExitPricePercent = reentryAboveExitPricePercent;
                moneyMachineTradingRule.ReentryExceedsMaxPositions = reentryExceedsMaxPositions;
                moneyMachineTradingRule.UsePriceAlertsForEntry = usePriceAlertsForEntry;
                moneyMachineTradingRule.UseAlertsForEntry = useAlertsForEntry;
                moneyMachineTradingRule.UseRaceForEntry = useRaceForEntry;
                moneyMachineTradingRule.UseRaceForExit = useRaceForExit;
                moneyMachineTradingRule.RaceDefault = raceDefault;
                moneyMachineTradingRule.CloudLink = cloudLink;
                moneyMachineTradingRule.AutoAddManualPositions = autoAddManualPositions;
            }
            else
            {
                MoneyMachineTradingRules.Add(new MoneyMachineTradingRule()
                {
                    RuleName = ruleName,
                    RuleTitle = ruleTitle,
                    FilterCode = filterCode,
                    Config = config,
                    EntrySymbolPositions = entrySymbolPositions,
                    MaxSymbolPositions = maxSymbolPositions,
                    ManualExitReentryTimeoutMinutes = manualExitReentryTimeoutMinutes,
                    UseTradeWave = useTradeWave,
                    TradeWaveTimeFrame = tradeWaveTimeFrame,
                    TradeWaveCloseAboveTop = tradeWaveCloseAboveTop,
                    TradeWaveCloseAboveBottom = tradeWaveCloseAboveBottom,
                    TradeWaveExcludeDistanceAboveTopPercent = tradeWaveExcludeDistanceAboveTopPercent,
                    TradeWaveExcludeDistanceBetweenBands = tradeWaveExcludeDistanceBetweenBands,
                    TradeWaveCloseBelowTop = tradeWaveCloseBelowTop,
                    TradeWaveCloseBelowBottom = tradeWaveCloseBelowBottom,
                    TradeWaveReentryTimeoutMinutes = tradeWaveReentryTimeoutMinutes,
                    PriceDropBufferPercent = priceDropBufferPercent,
                    PriceDropMinimumDollars = priceDropMinimumDollars,
                    ForcedPriceDropBufferPercent = forcedPriceDropBufferPercent,
                    ForcedPriceDropMinimumDollars = forcedPriceDropMinimumDollars,
                    ForcedExitReentryTimeoutMinutes = forcedExitReentryTimeoutMinutes,
                    RankAdjustmentMinutes = rankAdjustmentMinutes,
                    RankAdjustmentPositions = rankAdjustmentPositions,
                    ProtectiveStopReverse = protectiveStopReverse,
                    ProtectiveStopReverseTimes = protectiveStopReverseTimes,
                    TrailingStopPriceIncreaseActivationPercent = trailingStopPriceIncreaseActivationPercent,
                    TrailingStopInitialPercent = trailingStopInitialPercent,
                    TrailingStopPriceIncreaseAdjustPercent = trailingStopPriceIncreaseAdjustPercent,
                    TrailingStopTightenPercent = trailingStopTightenPercent,
                    TrailingStopMinimumPercent = trailingStopMinimumPercent,
                    TrailingStopReverse = trailingStopReverse,
                    TrailingStopReverseTimes = trailingStopReverseTimes,
                    TrailingStopSymbolPositions = trailingStopSymbolPositions,
                    TrailingStopPullbackPercent = trailingStopPullbackPercent,
                    ReentryAboveExitPricePercent = reentryAboveExitPricePercent,
                    ReentryExceedsMaxPositions = reentryExceedsMaxPositions,
                    UsePriceAlertsForEntry = usePriceAlertsForEntry,
                    UseAlertsForEntry = useAlertsForEntry,
                    UseRaceForEntry = useRaceForEntry,
                    UseRaceForExit = useRaceForExit,
                    AutoAddManualPositions = autoAddManualPositions,
                    RaceDefault = raceDefault,
                    CloudLink = cloudLink
                });
            }
        }

        /// <summary>
        /// Replaces the whole root with the deserialized JSON rather than merging, so earlier
        /// IsDefault changes are lost.
        /// </summary>
        public static void LoadMoneyMachineProfiles(string profilesMessage)
        {
            MoneyMachineProfilesRoot = JsonConvert.DeserializeObject<MoneyMachineProfilesRoot>(profilesMessage);
        }

        /// <summary>
        /// Sets IsDefault on every profile whose Id equals id and clears it on all others, so an id
        /// that matches nothing leaves no default. LoadMoneyMachineProfiles must have run first,
        /// since Profiles is read through the root.
        /// </summary>
        public static void UpdateMoneyMachineProfilesDefault(int id)
        {
            foreach (MoneyMachineProfile profile in MoneyMachineProfilesRoot.Profiles)
            {
                profile.IsDefault = profile.Id == id;
            }
        }

        /// <summary>
        /// Scales by the smaller of the two ratios, so the result fits inside size and keeps the
        /// aspect ratio. A 64x48 source into 32x32 gives ratios 0.5 and 0.667, picks 0.5 and draws
        /// 32x24; a 16x16 source is enlarged to 32x32.
        /// </summary>
        private static Image ResizeImage(Image imgToResize, Size size)
        {
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;

            nPercentW = ((float)size.Width / (float)sourceWidth);
            nPercentH = ((float)size.Height / (float)sourceHeight);
            if (nPercentH < nPercentW)
                nPercent = nPercentH;
            else
                nPercent = nPercentW;

            // The casts truncate, so a very thin source can give zero here: 1000x10 yields 32x0,
            // and the Bitmap constructor rejects a zero size with ArgumentException.
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            // The caller owns the returned Bitmap; only the Graphics object is disposed here.
            Bitmap b = new Bitmap(destWidth, destHeight);
            using (Graphics g = Graphics.FromImage(b))
            {
                // Bicubic interpolation and the high-quality pixel offset reduce jagged edges when
                // the image is shrunk.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            }

            return b;
        }
    }

    /// <summary>
    /// One column's layout for one form type; null DisplayName and Format mean the attribute was
    /// absent when the entry was last written.
    /// </summary>
    public class DataGridColumnSetting
    {
        public string FormType;
        public string Code;
        public string DisplayName;
        public int PreferredWidth;
        public int MinimumWidth;
        public string Format;
        public bool FillMode;
        public int MaximumWidth;
    }

    /// <summary>
    /// FillMode here is kept as raw attribute text, unlike the bool FillMode of a column setting.
    /// </summary>
    public class DataGridSetting
    {
        public string FormType;
        public string FillMode;
    }

    /// <summary>
    /// Warning and critical limits for one monitored Type, each multiplied in place by
    /// AdjustPerformanceMonitorSettings.
    /// </summary>
    public class PerformanceMonitorSetting
    {
        public string Type;
        public int WarningThreshold;
        public int CriticalThreshold;
        public int GridsWarningThreshold;
        public int GridsCriticalThreshold;
        public int RowsWarningThreshold;
        public int RowsCriticalThreshold;
        public string InfoURL;
    }

    /// <summary>
    /// Image starts null and is set later by a background task, so readers may see null for a
    /// while, or for good if the download failed.
    /// </summary>
    public class RaceSetup
    {
        public string Name;
        public string ImageURL;
        public Image Image;
        public string Config;
        public string CloudLink;
    }
}
