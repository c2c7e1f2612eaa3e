using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio.TradeWaveClient.Models
{
    public class TradeWaveResponseModel
    {
        public string Symbol { get; set; }
        /// <summary>
        /// CanEnter property indicates result based on Direction.
        /// </summary>
        public bool CanEnter { get; set; }
        /// <summary>
        /// CanExit property indicates result based on Direction.
        /// </summary>
        public bool CanExit { get; set; }
        /// <summary>
        /// These values are nullable because a bar may lack a moving-average value.
        /// </summary>
        public double? Close { get; set; }
        public double? FastValue { get; set; }
        public double? SlowValue { get; set; }
        public double? DifferenceAboveTopPercent { get; set; }
        public double? DifferenceBetweenBands { get; set; }
        public string WaveColor { get; set; }
        /// <summary>
        /// Message gives the reason to the caller when IsValid is false.
        /// </summary>
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }
}
