
namespace CyleNia.ZenbeLio.TradeWaveClient.Models
{
    /// <summary>
    /// Settings for one TradeWave check on one symbol; the defaults give SPY on ten-minute bars
    /// with cloud 2.
    /// </summary>
    public class TradeWaveRequestModel
    {
        /// <summary>
        /// Period of time represented by a single Bar
        /// </summary>
        public ChartTimeframe Timeframe { get; set; } = ChartTimeframe.TenMinute; 
        /// <summary>
        /// Symbol to subscribe that we need to know Wave position
        /// </summary>
        public string Symbol { get; set; } = "SPY"; 
        /// <summary>
        /// TradeWave Cloud number. ValidRanges 1, 2, 3, 4 or 5. CloudNumber=2 is by default for TOS.
        /// </summary>
        public int CloudNumber { get; set; } = 2; 
        /// <summary>
        /// Long or Short.
        /// "Long" condition is when CanEnter should be true when Close(Price) above and outside from the wave and when CanExit should be true when Close(Price) below(or hit) and inside the wave.
        /// "Short" condition is when CanExit should be true when Close(Price) above and outside from the wave and when CanEnter should be true when Close(Price) below(or hit) and inside the wave.
        /// </summary>
        public TradeWaveDirection Direction { get; set; } 
        /// <summary>
        /// if true the Symbol premarket data will be collected
        /// </summary>
        public bool PreMarket { get; set; }
        /// <summary>
        /// if true the Symbol postMarket data will be collected
        /// </summary>
        public bool PostMarket { get; set; }
        /// <summary>
        /// When true: for Direction TradeWaveDirection.Long: if Entry condition met Close should be above Top Wave value.
        /// for Direction TradeWaveDirection.Short: if Entry condition met Close should be below Bottom Wave value.
        /// </summary>
        public bool EntryCloseAboveTop { get; set; }
        /// <summary>
        /// When true: for Direction TradeWaveDirection.Long: if Entry condition met Close should be above Bottom Wave.
        /// for Direction TradeWaveDirection.Short: if Entry condition met Close should be below Top Wave value.
        /// </summary>
        public bool EntryCloseAboveBottom { get; set; }
        /// <summary>
        /// When true: for Direction TradeWaveDirection.Long: if Exit condition met Close should be below Top Wave.
        /// for Direction TradeWaveDirection.Short: if Exit condition met Close should be above Top Wave.
        /// </summary>
        public bool ExitCloseBelowTop { get; set; }
        /// <summary>
        /// When true: for Direction TradeWaveDirection.Long: if Exit condition met Close should be below Bottom Wave.
        /// for Direction TradeWaveDirection.Short: if Exit condition met Close should be above Bottom Wave.
        /// </summary>
        public bool ExitCloseBelowBottom { get; set; }
        /// <summary>
        /// If a value is set this number represents the Percent above or below the Top/Bottom Price
        /// </summary>
        public double? DifferenceAboveTop { get; set; } = null;
        /// <summary>
        /// If a value is set this number represents the Percent between the Top/Bottom Price
        /// </summary>
        public double? DifferenceBetweenBands { get; set; } = null;
    }
}
