/*
 * Produces an enter or exit signal for one symbol by asking the server for a small grid of candles
 * and comparing the latest close with a fast and a slow value. GetSignal builds a daily or
 * intraday grid prototype that adds the fast and slow columns of every TradeWave setting and sends
 * it through a SingleGridRequest. On a matching reply it parses the CSV into one dictionary per
 * row. ProcessDataPoints then uses the last row to fill a response for the long or short direction
 * and hands it to the callback. All calls on a client share one settings object.
 */
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.ZenbeLio.TradeWaveClient.Models;
using LumenWorks.Framework.IO.Csv;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static CyleNia.ZenbeLio.SingleGridRequest;

namespace CyleNia.TIProGUI
{
    public class TradeWaveClient
    {
        private IConnectionMaster ConnectionMaster { get; set; }
        public int PreMarketMinutes { get; }
        public int PostMarketMinutes { get; }
        /// <summary>
        /// Created with the client; GetPrototype reads its Settings for column names, and
        /// ProcessDataPoints gives it each current bar.
        /// </summary>
        private TradeWaveSettingsModel TradeWaveSettings { get; set; } = new TradeWaveSettingsModel();

        public TradeWaveClient(IConnectionMaster connectionMaster, int preMarketMinutes, int postMarketMinutes)
        {
            ConnectionMaster = connectionMaster;
            PreMarketMinutes = preMarketMinutes;
            PostMarketMinutes = postMarketMinutes;
        }

        /// <summary>
        /// The callback runs only for a reply that is valid, is for the primary symbol and matches
        /// the requested symbol; for any other reply it is never called. The symbol is upper-cased
        /// for the request.
        /// </summary>
        public void GetSignal(TradeWaveRequestModel requestModel, Action<TradeWaveResponseModel> callBack)
        {
            // Both counts go to SingleGridRequest, and rowCount also fills the prototype's
            // row_count argument.
            int rowCount = 2;
            int extraRowCount = 24;
            string prototype = GetPrototype(requestModel, rowCount);

            //get data points
            SingleGridRequest request = new SingleGridRequest(requestModel.Symbol.ToUpper(), prototype, rowCount, extraRowCount, null, null, null, ConnectionMaster.SendManager, null, response =>
            {
                if (response.IsPrimarySymbol && response.IsValid && response.Symbol.EqualsIgnoreCase(requestModel.Symbol))
                {
                    var dataPoints = ConvertCSVData(response.CsvData, response.Symbol);
                    ProcessDataPoints(requestModel, dataPoints, callBack);
                }
            }, null);
        }

        private void ProcessDataPoints(TradeWaveRequestModel requestModel, List<Dictionary<string, double>> dataPoints, Action<TradeWaveResponseModel> callBack)
        {
            TradeWaveResponseModel responseModel = new TradeWaveResponseModel();
            if (!dataPoints.Any())
            {
                responseModel.Message = "No datapoints found!";
                callBack.Invoke(responseModel);
                return;
            }

            // The last parsed row is taken as the current bar and handed to TradeWaveSettings
            // before the fast and slow lookups below, which use that same settings object; a bar
            // without a CLOSE value ends with the same message as an empty result.
            bool isLong = requestModel.Direction == TradeWaveDirection.Long;

            //get current bar
            Dictionary<string, double> currentBar = dataPoints[dataPoints.Count - 1];

            //set key values
            TradeWaveSettings.SetCurrentBar(currentBar);

            //get close
            if (!currentBar.TryGetValue("CLOSE", out double close))
            {
                responseModel.Message = "No datapoints found!";
                callBack.Invoke(responseModel);
                return;
            }

            //get fast/slow values
            double? fast = TradeWaveSettings.GetFastValue(requestModel.CloudNumber);
            // A null fast or slow value for the requested cloud ends with a message and no signal.
            double? slow = TradeWaveSettings.GetSlowValue(requestModel.CloudNumber);
            if (fast == null || slow == null)
            {
                responseModel.Message = "No fast value or slow value found!";
                callBack.Invoke(responseModel);
                return;
            }

            // Set true here, but the final top and bottom check below can turn it back to false.
            responseModel.IsValid = true;

            // Equal fast and slow values count as not filled and give the orange colour.
            bool isFilled = fast > slow;
            bool hasDifferenceAtTopEnabled = requestModel.DifferenceAboveTop != null;
            double differenceAtTopNeeded = 0;
            double differenceAtTopFound = 0;

            if (hasDifferenceAtTopEnabled)
            {
                double priceUsedForTopCalculation = isLong ? fast.Value : slow.Value; //only looking at the top of a long wave. Shorts are looking at the bottom.
                // Percent distance of close past the reference band in the request's direction
                // (band - close for a short); for example a long's close 105 against fast 100 gives
                // 5, and close 95 gives -5.
                differenceAtTopFound = (isLong ? close - priceUsedForTopCalculation : priceUsedForTopCalculation - close) / priceUsedForTopCalculation * 100;
                // Only the size of the requested threshold matters, so -3 and 3 both need the
                // found value to be at most 3; a close of 105 over a fast value of 100 on a long
                // wave gives 5, so entry is refused.
                differenceAtTopNeeded = Math.Abs(requestModel.DifferenceAboveTop.Value);

                // Only the size is reported, so a close 5% past the band and one 5% short of it
                // both show 5.
                responseModel.DifferenceAboveTopPercent = Math.Abs(differenceAtTopFound);
            }

            bool hasDifferenceBetweenBands = requestModel.DifferenceBetweenBands != null;
            double distanceNeeded = 0;
            double distanceFound = 0;

            if (hasDifferenceBetweenBands)
            {
                // Signed gap between the bands in the request's direction (slow - fast for a
                // short); for example fast 101 and slow 100 gives 1 on a long wave and -1 on a short.
                distanceFound = isLong ? fast.Value - slow.Value : slow.Value - fast.Value;
                // Entry needs a gap strictly greater than the threshold: fast 101 and slow 100 on
                // a long wave give 1, which fails a threshold of 1 and passes 0.5.
                distanceNeeded = Math.Abs(requestModel.DifferenceBetweenBands.Value);
                responseModel.DifferenceBetweenBands = Math.Abs(distanceFound);
            }

            // Any top or bottom option switches to the band rules below; with none set, entry and
            // exit depend only on the cross and the two difference checks.
            bool hasEntryCloseAboveBandEnabled = requestModel.EntryCloseAboveTop || requestModel.EntryCloseAboveBottom;
            bool hasExitCloseBelowBandEnabled = requestModel.ExitCloseBelowTop || requestModel.ExitCloseBelowBottom;
            if (hasEntryCloseAboveBandEnabled || hasExitCloseBelowBandEnabled)
            {
                if (isLong)
                {
                    // On a long wave the top band is fast and the bottom band is slow.
                    double entryCloseBand = requestModel.EntryCloseAboveTop ? fast.Value : slow.Value;
                    double exitCloseBand = requestModel.ExitCloseBelowTop ? fast.Value : slow.Value; //will not reach here unless exit close below settings are enabled

                    if (hasEntryCloseAboveBandEnabled)
                    {
                        // Long entry needs fast above slow, a close above the chosen band and each
                        // difference check that is enabled.
                        responseModel.CanEnter = fast.Value > slow.Value && close > entryCloseBand && ((hasDifferenceAtTopEnabled && differenceAtTopFound <= differenceAtTopNeeded) || !hasDifferenceAtTopEnabled) && (hasDifferenceBetweenBands ? distanceFound > distanceNeeded : true);
                    }
                    else
                    {
                        // With only exit band options set, entry is the plain cross, and both
                        // difference checks are skipped.
                        responseModel.CanEnter = fast.Value > slow.Value;
                    }

                    if (hasExitCloseBelowBandEnabled)
                    {
                        responseModel.CanExit = (close < exitCloseBand) || (fast.Value < slow.Value); //either close below top/bottom setting or fast and slow crossed.
                    }
                    else
                    {
                        responseModel.CanExit = fast.Value < slow.Value;
                    }
                }
                else
                {
                    // On a short wave the roles swap: the top band is slow and the bottom band is
                    // fast.
                    double entryCloseBand = requestModel.EntryCloseAboveTop ? slow.Value : fast.Value;
                    double exitCloseBand = requestModel.ExitCloseBelowTop ? slow.Value : fast.Value; //will not reach here unless exit close below settings are enabled

                    if (hasEntryCloseAboveBandEnabled)
                    {
                        // Short entry mirrors the long rule: fast below slow, a close below the
                        // chosen band and the enabled difference checks.
                        responseModel.CanEnter = fast.Value < slow.Value && close < entryCloseBand && ((hasDifferenceAtTopEnabled && differenceAtTopFound <= differenceAtTopNeeded) || !hasDifferenceAtTopEnabled) && (hasDifferenceBetweenBands ? distanceFound > distanceNeeded : true);
                    }
                    else
                    {
                        responseModel.CanEnter = fast.Value < slow.Value;
                    }

                    if (hasExitCloseBelowBandEnabled)
                    {
                        responseModel.CanExit = (close > exitCloseBand) || (fast.Value > slow.Value); //either close below top/bottom setting or fast and slow crossed.
                    }
                    else
                    {
                        responseModel.CanExit = fast.Value > slow.Value;
                    }
                }
            }
            else if (isLong)
            {
                // Without band options, a long wave enters on fast above slow plus the enabled
                // checks and exits on fast below slow; equal values allow neither.
                responseModel.CanEnter = (fast.Value > slow.Value) && ((hasDifferenceAtTopEnabled && differenceAtTopFound <= differenceAtTopNeeded) || !hasDifferenceAtTopEnabled) && (hasDifferenceBetweenBands ? distanceFound > distanceNeeded : true);
                responseModel.CanExit = (fast.Value < slow.Value);
            }
            else
            {
                responseModel.CanEnter = (fast.Value < slow.Value) && ((hasDifferenceAtTopEnabled && differenceAtTopFound <= differenceAtTopNeeded) || !hasDifferenceAtTopEnabled) && (hasDifferenceBetweenBands ? distanceFound > distanceNeeded : true);
                responseModel.CanExit = (fast.Value > slow.Value);
            }

            responseModel.WaveColor = isFilled ? "blue" : "orange";
            responseModel.Symbol = requestModel.Symbol.ToUpper();
            responseModel.Close = close;
            responseModel.FastValue = fast;
            responseModel.SlowValue = slow;

            // Runs last, so it overrides everything above: CanEnter, CanExit and IsValid become
            // false, while Close, the band values and the colour stay filled.
            if (!requestModel.EntryCloseAboveTop && requestModel.ExitCloseBelowTop)
            {
                responseModel.Message = "If entryCloseAboveTop is = false, exitCloseBelowTop must also be false or it will return canEnter = true and canExit = true at the same time, causing an invalid state";
                responseModel.IsValid = false;

                //resetting all booleans for readability
                responseModel.CanEnter = false;
                responseModel.CanExit = false;
            }

            //return wave data
            callBack.Invoke(responseModel);
        }

        /// <summary>
        /// Turns the CSV reply into one dictionary per record, keyed by column header.
        /// </summary>
        private List<Dictionary<string, double>> ConvertCSVData(string body, string symbol)
        {
            var dataPoints = new List<Dictionary<string, double>>();

            // Any parse error is swallowed and the rows read so far are returned; an empty list is
            // then reported by ProcessDataPoints as no datapoints.
            try
            {
                //parse csv body to list of dictionaries
                using (TextReader reader = new StringReader(body))
                {
                    using (CsvReader csvReader = new CsvReader(reader, true))
                    {
                        // The reader is built with headers on, so the first line supplies the keys
                        // and is not returned as a record.
                        string[] headers = csvReader.GetFieldHeaders();

                        while (csvReader.ReadNextRecord())
                        {
                            Dictionary<string, double> point = new Dictionary<string, double>();
                            for (int i = 0; i < headers.Length; i++)
                            {
                                string headerValue = headers[i];
                                // Fields that do not parse as a double are left out, and a
                                // repeated header keeps its first value, so a row may lack keys
                                // such as CLOSE.
                                if (!point.ContainsKey(headerValue) && double.TryParse(csvReader[headers[i]], out double val))
                                {
                                    point.Add(headerValue, val);
                                }
                            }

                            dataPoints.Add(point);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return dataPoints;
        }

        /// <summary>
        /// Builds the grid request text: fixed time and price columns, each setting's fast and slow
        /// keys, and either a daily or an intraday argument block.
        /// </summary>
        private string GetPrototype(TradeWaveRequestModel model, int rowCount)
        {
            ChartTimeframe timeframe = model.Timeframe;
            // Only Daily, Weekly and Monthly use the daily form; every other timeframe is
            // intraday.
            bool isIntraDay = (timeframe != ChartTimeframe.Daily && timeframe != ChartTimeframe.Weekly && timeframe != ChartTimeframe.Monthly);
            string candleStickSize = timeframe.ShortName();
            // Offsets come from the constructor values and stay 0 unless the request asks for pre-
            // or post-market; PreMarket with 60 pre-market minutes gives start_offset 60.
            int startMinutes = (model.PreMarket ? PreMarketMinutes : 0);
            int endMinutes = (model.PostMarket ? PostMarketMinutes : 0);
            string partialMetricColumns = string.Empty;
            string partialPackArgs = string.Empty;

            //create trade wave setting metrics
            if (TradeWaveSettings != null && TradeWaveSettings.Settings != null && TradeWaveSettings.Settings.Count > 0)
            {
                // Each setting adds its fast key and then its slow key, all joined by single
                // spaces; with no settings, only the fixed columns remain.
                foreach (TradeWaveSettingModel setting in TradeWaveSettings.Settings)
                {
                    if (!string.IsNullOrEmpty(partialMetricColumns))
                    {
                        partialMetricColumns += " ";
                    }

                    partialMetricColumns += setting.GetFastGridRequestKey() + " " + setting.GetSlowGridRequestKey();
                }
            }

            string dailyPrototype = "daily {{START {{current(\"start\")}}} {END {{current(\"end\")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} " + partialMetricColumns + "} " +
                "{row_count " + rowCount.ToString() + partialPackArgs + " pack 1 candle_size " + candleStickSize + "}";
            // Only the intraday form sends minutes per candle and the two offsets; the daily form
            // sends the timeframe's short name as candle size.
            string intradayPrototype = "intraday {{START {{current(\"start\")}}} {END {{current(\"end\")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} " + partialMetricColumns + "} " +
                "{row_count " + rowCount.ToString() + partialPackArgs + " pack 1 minutes_per_candle " + timeframe.Minutes().ToString() + " start_offset " + startMinutes.ToString() + " end_offset " + endMinutes.ToString() + "}";

            // Both strings are built, and the daily one is used unless the timeframe is intraday.
            string prototype = dailyPrototype;
            if (isIntraDay)
            {
                prototype = intradayPrototype;
            }

            return prototype;
        }
    }
}
