/*
 * Drives TradeWave signals end to end. Each test builds a request, sends it through a client on
 * the shared server fixture, waits for the callback and checks the close, band values, wave colour
 * and entry/exit verdict. The same numbers are then passed to TradeWaveRules.Evaluate, so the
 * server's answer and the local rules must agree. Other checks call the rules directly with chosen
 * values to cover refused requests and which candle counts as closed.
 */
using System.Collections.Generic;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.TradeWaveClient;
using CyleNia.ZenbeLio.TradeWaveClient.Models;
using Xunit;

namespace ZenbeLio.Tests
{
    /// <summary>J28 TradeWave signals from the stand-in's candles, and the shared rules.</summary>
    [Collection("Server")]
    public class TradeWaveTests
    {
        private readonly ServerFixture _fixture;

        public TradeWaveTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Turns the callback-based GetSignal into a blocking call: the lambda stores the answer,
        /// WaitFor polls until it is set, and the assert fails the test if none arrives.
        /// </summary>
        private TradeWaveResponseModel Signal(TradeWaveRequestModel request)
        {
            TradeWaveResponseModel response = null;
            new TradeWaveClient(_fixture.Master, 60, 30).GetSignal(request, answer => response = answer);
            // Without this wait the method could return null before the callback has run.
            Assert.True(ServerFixture.WaitFor(() => response != null));
            return response;
        }

        [Fact]
        public void LongAndShortSignalsComeFromTheCandles()
        {
            var longRequest = new TradeWaveRequestModel
            {
                Symbol = "aapl", Timeframe = ChartTimeframe.Daily, CloudNumber = 1, Direction = TradeWaveDirection.Long,
                EntryCloseAboveTop = true, ExitCloseBelowTop = true
            };
            var up = Signal(longRequest);
            Assert.True(up.IsValid);
            // The symbol is sent as "aapl" and comes back upper-cased.
            Assert.Equal("AAPL", up.Symbol);
            Assert.Equal(191.25, up.Close);
            // Fast above slow gives the blue wave, and the close above the top band satisfies
            // EntryCloseAboveTop without triggering ExitCloseBelowTop.
            Assert.True(up.FastValue > up.SlowValue && up.Close > up.FastValue);
            Assert.Equal("blue", up.WaveColor);
            Assert.True(up.CanEnter);
            Assert.False(up.CanExit);
            // Feeding the returned values back through the rules must reproduce the server's
            // verdict.
            var verdict = TradeWaveRules.Evaluate(longRequest, up.Close.Value, up.FastValue.Value, up.SlowValue.Value);
            Assert.True(verdict.IsValid && verdict.CanEnter && !verdict.CanExit);

            // A short measures both filters in its own direction: each lets one through and refuses another.
            foreach (var (gap, top, enters) in new (double?, double?, bool)[] { (0.05, null, true), (100, null, false), (null, 5, true), (null, 0.05, false) })
            {
                // Each tuple sets one filter and the expected CanEnter. On the band gap, 0.05 lets
                // entry through and 100 refuses it. On the distance above the top, 5 lets it
                // through and 0.05 refuses it.
                var shortRequest = new TradeWaveRequestModel
                {
                    Symbol = "MSFT", Timeframe = ChartTimeframe.FiveMinute, CloudNumber = 2, Direction = TradeWaveDirection.Short,
                    EntryCloseAboveTop = true, DifferenceBetweenBands = gap, DifferenceAboveTop = top
                };
                var down = Signal(shortRequest);
                Assert.True(down.IsValid);
                Assert.Equal(412.10, down.Close);
                // In a short, fast below slow is the orange wave.
                Assert.True(down.FastValue < down.SlowValue);
                Assert.Equal("orange", down.WaveColor);
                Assert.Equal(enters, down.CanEnter);
                Assert.False(down.CanExit);
                Assert.Equal(enters, TradeWaveRules.Evaluate(shortRequest, down.Close.Value, down.FastValue.Value, down.SlowValue.Value).CanEnter);
            }
        }

        [Fact]
        public void ContradictingFlagsAndUnknownCloudAreRefused()
        {
            // Asking for an exit rule with no EntryCloseAboveTop is refused outright, so neither
            // flag is set.
            var inAndOut = Signal(new TradeWaveRequestModel { Symbol = "AAPL", Timeframe = ChartTimeframe.Daily, CloudNumber = 1, ExitCloseBelowTop = true });
            Assert.False(inAndOut.IsValid);
            Assert.False(inAndOut.CanEnter || inAndOut.CanExit);
            Assert.StartsWith("If entryCloseAboveTop is = false", inAndOut.Message);
            // Cloud 3 has no band values, so no signal can be computed.
            var noCloud = Signal(new TradeWaveRequestModel { Symbol = "AAPL", Timeframe = ChartTimeframe.Daily, CloudNumber = 3 });
            Assert.False(noCloud.IsValid);
            Assert.Equal("No fast value or slow value found!", noCloud.Message);

            // Entry above the bottom combined with exit below the top is refused with EdgesCross,
            // even when close 10, fast 9 and slow 8 sit in a clean order.
            var request = new TradeWaveRequestModel { EntryCloseAboveBottom = true, ExitCloseBelowTop = true };
            Assert.Equal(TradeWaveRules.EdgesCross, TradeWaveRules.Evaluate(request, 10, 9, 8).Message);
            Assert.Equal(TradeWaveRules.NoEntryRule, TradeWaveRules.Evaluate(new TradeWaveRequestModel(), 10, 9, 8).Message);
            // With fast 8 below slow 9 the wave is orange, so a long request is told to exit, not
            // enter.
            var turned = TradeWaveRules.Evaluate(new TradeWaveRequestModel { EntryCloseAboveTop = true }, 10, 8, 9);
            Assert.True(turned.CanExit && !turned.CanEnter);
            Assert.Equal("the wave turned orange", turned.ExitReason);
        }

        [Fact]
        public void ClosedCandleIndexSkipsTheFormingCandle()
        {
            var closed = new Dictionary<string, double> { { "END", 100 } };
            var forming = new Dictionary<string, double> { { "END", 200 } };
            // Each candle is keyed by its END time. At time 150 the candle ending at 200 is still
            // forming. An empty list gives -1, and a lone candle gives index 0 even while it is
            // forming.
            Assert.Equal(-1, TradeWaveRules.ClosedCandleIndex(new List<Dictionary<string, double>>(), 150));
            Assert.Equal(0, TradeWaveRules.ClosedCandleIndex(new List<Dictionary<string, double>> { forming }, 150));
            Assert.Equal(0, TradeWaveRules.ClosedCandleIndex(new List<Dictionary<string, double>> { closed, forming }, 150));
            // At time 250 both candles have ended, so the later one is chosen.
            Assert.Equal(1, TradeWaveRules.ClosedCandleIndex(new List<Dictionary<string, double>> { closed, forming }, 250));
        }
    }
}
