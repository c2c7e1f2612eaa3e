/*
 * Holds moving-average settings for each cloud and looks up each cloud's fast and slow values in a
 * bar of named numbers. A TradeWaveSettingModel builds key names such as "EMA 8 CLOSE" from its
 * average type and periods. TradeWaveSettingsModel finds the first setting with the requested
 * cloud number and reads that key from the bar stored by SetCurrentBar, so SetCurrentBar must be
 * called before the lookups.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.ZenbeLio.TradeWaveClient.Models
{
    public class TradeWaveSettingModel
    {
        public int CloudNumber { get; set; } = 1;
        public int FastPeriod { get; set; } = 8;
        public int SlowPeriod { get; set; } = 21;
        /// <summary>
        /// The constructor does not set this, so it keeps the enum's default unless assigned
        /// afterwards.
        /// </summary>
        public TradeWaveMAType MAType { get; set; } 
        public TradeWaveSettingModel(int cloudNumber, int fastPeriod, int slowPeriod)
        {
            CloudNumber = cloudNumber;
            FastPeriod = fastPeriod;
            SlowPeriod = slowPeriod;
        }
        public string GetFastReferenceName()
        {
            return $"{MATypeToString()} {FastPeriod} CLOSE";
        }
        public string GetSlowReferenceName()
        {
            return $"{MATypeToString()} {SlowPeriod} CLOSE";
        }
        public string GetFastGridRequestKey()
        {
            // Wraps the reference name: "SMA 5 CLOSE" becomes "{{SMA 5 CLOSE} {{}}}".
            return "{{" + GetFastReferenceName() + "} {{}}}";
        }
        public string GetSlowGridRequestKey()
        {
            return "{{" + GetSlowReferenceName() + "} {{}}}";
        }
        public string MATypeToString()
        {
            // Every value other than EMA gives "SMA".
            return MAType == TradeWaveMAType.EMA ? "EMA" : "SMA";
        }
    }
    public class TradeWaveSettingsModel
    {
        /// <summary>
        /// By default there are two clouds: cloud 1 with periods 8 and 9, and cloud 2 with periods
        /// 5 and 12, both using the default MAType.
        /// </summary>
        public List<TradeWaveSettingModel> Settings { get; set; } = new List<TradeWaveSettingModel>() { new TradeWaveSettingModel(1, 8, 9), new TradeWaveSettingModel(2, 5, 12) };

        private Dictionary<string, double> _currentBar;
        public void SetCurrentBar(Dictionary<string, double> currentBar)
        {
            _currentBar = currentBar;
        }
        /// <summary>
        /// Should always call <see cref="TradeWaveSettingsModel.SetCurrentBar(Dictionary{string, double})"/> before calling this method
        /// </summary>
        /// <param name="cloudNumber"></param>
        /// <returns></returns>
        public double? GetFastValue(int cloudNumber)
        {
            // An unknown cloud number gives a null name and a null result; with the default
            // settings, GetFastValue(3) returns null. A key missing from the bar also gives null.
            var fastReferenceName = Settings.FirstOrDefault(x => x.CloudNumber == cloudNumber)?.GetFastReferenceName();
            if(!string.IsNullOrEmpty(fastReferenceName) && _currentBar.TryGetValue(fastReferenceName, out var fastValue))
                return fastValue;
            return null;
        }
        /// <summary>
        /// Should always call <see cref="TradeWaveSettingsModel.SetCurrentBar(Dictionary{string, double})"/> before calling this method
        /// </summary>
        /// <param name="cloudNumber"></param>
        /// <returns></returns>
        public double? GetSlowValue(int cloudNumber)
        {
            // Same lookup as GetFastValue, using the slow period's key.
            var slowReferenceName = Settings.FirstOrDefault(x => x.CloudNumber == cloudNumber)?.GetSlowReferenceName();
            if (!string.IsNullOrEmpty(slowReferenceName) && _currentBar.TryGetValue(slowReferenceName, out var slowValue))
                return slowValue;
            return null;
        }
    }
}
