namespace CyleNia.ZenbeLio.TradeWaveClient {
    using System.Collections.Generic;
    using System.Globalization;
    using CyleNia.ZenbeLio.TradeWaveClient.Models;

    /// <summary>
    /// Shared trade rules for the TradeWave detector. Pure: take the latest closed candle's
    /// values and the active rules, return what should happen.
    /// </summary>
    public static class TradeWaveRules {

        public sealed class Verdict {
            public bool IsValid { get; set; }
            /// <summary>Whether the rules allow entry on this candle.</summary>
            public bool CanEnter { get; set; }
            /// <summary>Whether the rule set says a manual exit is allowed (e.g. the wave turned).</summary>
            public bool CanExit { get; set; }
            /// <summary>The candle's close, expressed as a percent past the Top band (positive = past it, negative = short of it).</summary>
            public double PercentPastEdge { get; set; }
            /// <summary>The signed spread between FAST and SLOW in the request's direction.</summary>
            public double BandGap { get; set; }
            /// <summary>Human-readable reason for a refused entry, or null if no skip filter refused it.</summary>
            public string SkipReason { get; set; }
            /// <summary>Human-readable reason a manual exit is viable, or null if no exit condition holds.</summary>
            public string ExitReason { get; set; }
            /// <summary>Why the rule set is invalid, or null when it is valid.</summary>
            public string Message { get; set; }
        }

        /// <summary>Message for a rule set without an entry rule.</summary>
        public const string NoEntryRule = "This wave has no entry rule - pick In: close above Top or Bottom.";

        /// <summary>Message for entering on Bottom while exiting on Top.</summary>
        public const string EdgesCross = "In: close above Bottom with Out: close below Top would be in and out at once inside the cloud.";

        /// <summary>
        /// Evaluate the configured rules against a single closed candle. <paramref name="close"/>,
        /// <paramref name="fast"/>, <paramref name="slow"/> are the closed candle's own values.
        /// Entry needs a valid rule set, the wave agreeing with the request's Direction and the
        /// close past the entry edge; the Top percentage band and the bands gap filters can then
        /// refuse it with a <c>SkipReason</c>. Exit is allowed when the wave turned or the close
        /// fell back past the exit edge.
        /// </summary>
        public static Verdict Evaluate(TradeWaveRequestModel request, double close, double fast, double slow) {
            var isLong = (request.Direction == TradeWaveDirection.Long);
            // Signed past-edge: positive means the close cleared the entry edge on the entry side.
            double Past(double edge) => isLong ? close - edge : edge - close;
            var verdict = new Verdict { IsValid = true };
            var waveAgrees = isLong ? (fast > slow) : (fast < slow);
            // Within-wave turned the other way - the wave is dead even if the close still reads past an edge.
            var waveTurned = isLong ? (fast < slow) : (fast > slow);
            verdict.BandGap = isLong ? (fast - slow) : (slow - fast);
            // Measured against FAST (Top) whatever the entry rule is, e.g. long close 105, fast
            // 100 gives 5%; a zero FAST yields 0 rather than dividing by zero.
            verdict.PercentPastEdge = (fast != 0d) ? (Past(fast) / fast * 100d) : 0d;
            // Top wins when both entry flags are set; the same precedence applies to the exit
            // edge.
            var enterEdge = (request.EntryCloseAboveTop) ? (double?)fast : ((request.EntryCloseAboveBottom) ? (double?)slow : null);
            var exitEdge = (request.ExitCloseBelowTop) ? (double?)fast : ((request.ExitCloseBelowBottom) ? (double?)slow : null);
            if (!enterEdge.HasValue) {
                verdict.IsValid = false;
                verdict.Message = NoEntryRule;
            } else if ((!request.EntryCloseAboveTop) && request.ExitCloseBelowTop) {
                // Entering on Bottom while exiting on Top would be in and out at once inside the cloud.
                verdict.IsValid = false;
                verdict.Message = EdgesCross;
            }
            // The turned-wave check comes first, so its reason wins over the exit-edge one; equal
            // bands count as neither agreeing nor turned.
            if (waveTurned) {
                verdict.CanExit = true;
                verdict.ExitReason = "the wave turned " + ((isLong) ? "orange" : "blue");
            } else if (exitEdge.HasValue && (Past(exitEdge.Value) < 0d)) {
                verdict.CanExit = true;
                verdict.ExitReason = "closed " + ((isLong) ? "below" : "above") + " the " + ((request.ExitCloseBelowTop) ? "top" : "bottom") + " of the wave";
            }
            // enterEdge is read only after IsValid is checked, because a null entry edge always
            // makes the set invalid; a close exactly on the entry edge does not enter.
            if (!verdict.IsValid || !waveAgrees || (Past(enterEdge.Value) <= 0d)) {
                return verdict;
            }
            if (request.DifferenceAboveTop.HasValue) {
                // Sign of the configured limit is ignored, so -2 and 2 both cap the close at 2%
                // past Top.
                var maxPct = System.Math.Abs(request.DifferenceAboveTop.Value);
                if (verdict.PercentPastEdge > maxPct) {
                    verdict.SkipReason = verdict.PercentPastEdge.ToString("0.0", CultureInfo.InvariantCulture) + "% past the wave (max " + maxPct.ToString("0.##", CultureInfo.InvariantCulture) + "%)";
                    return verdict;
                }
            }
            if (request.DifferenceBetweenBands.HasValue) {
                var minGap = System.Math.Abs(request.DifferenceBetweenBands.Value);
                // The gap must exceed the minimum strictly; equal counts as too narrow.
                if (verdict.BandGap <= minGap) {
                    verdict.SkipReason = "bands $" + verdict.BandGap.ToString("0.00", CultureInfo.InvariantCulture) + " apart (min $" + minGap.ToString("0.00", CultureInfo.InvariantCulture) + ")";
                    return verdict;
                }
            }
            // Reached only when the set is valid, the wave agrees, the close is past the entry
            // edge and no skip filter refused.
            verdict.CanEnter = true;
            return verdict;
        }

        /// <summary>
        /// The index - in a pull that can include the still-forming live bar - of the newest
        /// closed candle: -1 if the pull has no candles, otherwise <c>Count - 1</c>, minus one
        /// when there is more than one candle and the last bar's END is after
        /// <paramref name="nowTimeT"/> (still forming).
        /// </summary>
        public static int ClosedCandleIndex(IList<Dictionary<string, double>> candles, long nowTimeT) {
            if ((candles == null) || (candles.Count == 0)) {
                return -1;
            }
            var last = candles.Count - 1;
            // A single-candle pull keeps index 0 even if still forming, and a candle without END
            // is treated as closed.
            if (((last > 0) && candles[last].TryGetValue("END", out var lastEnd)) && (lastEnd > nowTimeT)) {
                last--;
            }
            return last;
        }
    }
}
