/*
 * Converts a chart timeframe into a short name (month, week or day) and into a bar length in
 * minutes. Each conversion compares the value against fixed cases in order.
 */
namespace CyleNia.ZenbeLio
{
    public static class ChartTimeframeExtensions
    {
        // A description suitable for use in file names, URLs, et cetera.
        public static string ShortName(this ChartTimeframe timeframe)
        {
            if (timeframe == ChartTimeframe.Monthly)
            {
                return "month";
            }
            else if (timeframe == ChartTimeframe.Weekly)
            {
                return "week";
            }
            else
            {
                // Every timeframe other than Monthly and Weekly lands here, including each minute
                // timeframe; OneMinute and FifteenMinute both give "day".
                return "day";
            }
        }

        /// <summary>
        /// Each minute timeframe maps to its own count; for example, FifteenMinute gives 15.
        /// </summary>
        public static int Minutes(this ChartTimeframe timeframe)
        {
            if (ChartTimeframe.OneMinute == timeframe)
            {
                return 1;
            }
            else if (ChartTimeframe.TwoMinute == timeframe)
            {
                return 2;
            }
            else if (ChartTimeframe.ThreeMinute == timeframe)
            {
                return 3;
            }
            else if (ChartTimeframe.FiveMinute == timeframe)
            {
                return 5;
            }
            else if (ChartTimeframe.TenMinute == timeframe)
            {
                return 10;
            }
            else if (ChartTimeframe.FifteenMinute == timeframe)
            {
                return 15;
            }
            else if (ChartTimeframe.ThirtyMinute == timeframe)
            {
                return 30;
            }
            else if (ChartTimeframe.SixtyMinute == timeframe)
            {
                return 60;
            }
            // Any timeframe outside the eight cases above returns 0, including Weekly and Monthly.
            return 0;
        }
    }
}
