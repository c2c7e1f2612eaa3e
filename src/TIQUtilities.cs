/*
 * Generates fake alert traffic for testing. Every 20 seconds a timer builds a query-string style
 * message with a random four-letter symbol, random prices and volumes and the current time, and
 * sends it through the stored connection master's traditional alerts manager under a randomly
 * picked category. All randomness goes through GetRandomNumber or the same seeding scheme, which
 * seeds a new Random from four cryptographic bytes on each call. All state is static, so one fake
 * feed runs at a time.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    public static class TIQUtilities
    {
        #region Fields

        /// <summary>
        /// A single shared timer; calling StartFakeData again stops the old timer before replacing
        /// it.
        /// </summary>
        private static Timer _timer;
        private static IConnectionMaster _connectionMaster; 

        #endregion

        #region Public Methods

        public static void StartFakeData(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;

            StopFakeData();
            // The interval is in milliseconds; System.Timers.Timer raises Elapsed on a thread pool
            // thread, so ticks do not run on the caller's thread.
            _timer = new Timer(20000);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;
        }

        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var symbol = GetRandomString(4);
            var entry = getRandomPriceString();
            var stop = getRandomPriceString();
            var last = getRandomPriceString();
            var prevClose = getRandomPriceString();
            var totalVol = getRandomVolumeString();
            var avgVol = getRandomVolumeString();
            var pctChg = getRandomPriceString();
            var pctChgFiveMin = getRandomPriceString();
            var high = getRandomPriceString();
            // Low is two thirds of high, so it is always below it; Parse and ToString both use the
            // current culture, so the round trip matches.
            var low = (double.Parse(high) - (double.Parse(high)/3)).ToString();
            var now = ServerFormats.ToTimeT(DateTime.Now).ToString();

            var message = "symbol=" + symbol + "&TIME=" + now + "&price=" + last + "&entry=" + entry + "&stop=" + stop + "&prev_close=" + prevClose + "&tvol=" + totalVol + "&advol=" + avgVol + "&high=" + high + "&low=" + low + "&test=1";

            _connectionMaster.TraditionalAlertsManager.SendMessage(GetCategory(), message);
        }

        /// <summary>
        /// Only stops the timer; the instance stays until StartFakeData replaces it.
        /// </summary>
        public static void StopFakeData()
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
        }

        #endregion

        #region Private Methods

        private static string GetRandomString(int length)
        {
            var allowedChars = new[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
            var randomString = new StringBuilder();
            for (var i = 0; i < length; i++)
            {
                // With a minimum of 0 and an exclusive maximum of 26, each of A to Z can be
                // picked.
                randomString.Append(allowedChars[GetRandomNumber(allowedChars.Length, 0)]);
            }

            return randomString.ToString();
        }

        /// <summary>
        /// Both parts come from 1 to 98, so prices run from 1.01 to 98.98; e.g. 12 and 5 give
        /// 12.05.
        /// </summary>
        private static string getRandomPriceString()
        {
            double wholePart = GetRandomNumber(99);
            double hundredths = GetRandomNumber(99);

            return (wholePart + hundredths / 100).ToString();
        }

        private static readonly DateTime REFERENCE = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static string GetCategory()
        {
            var categories = new[] { "tipro-GBI5", "tipro-GBI15", "tipro-GBI30", "tipro-RBI5", "tipro-RBI15", "tipro-RBI30" };

            // Random.Next excludes its upper bound, so starting at 0 any category can be picked.
            return categories[GetRandomNumber(categories.Length, 0)];
        }

        private static string getRandomVolumeString()
        {
            var number = new byte[4];

            using (var generator = new RNGCryptoServiceProvider())
                generator.GetBytes(number);

            // Masking the top byte clears the sign bit, so the seed lies between 0 and
            // int.MaxValue.
            var random = new Random(((number[0] & 0x7f) << 24) | (number[1] << 16) | (number[2] << 8) | (number[3]));

            // The upper bound is exclusive, so volumes run from 50000 to 100999.
            return random.Next(50000, 101000).ToString();
        }

        /// <summary>
        /// Returns a value from minNumber (1 unless given) to maxNumber - 1; with maxNumber 1 and
        /// minNumber 1 that range is empty, so Next returns 1.
        /// </summary>
        private static int GetRandomNumber(int maxNumber, int minNumber = 1)
        {
            if (maxNumber < 1) { throw new Exception("The maxNumber value should be greater than 1"); }
            var number = new byte[4];

            using (var generator = new RNGCryptoServiceProvider())
                generator.GetBytes(number);

            var random = new Random(((number[0] & 0x7f) << 24) | (number[1] << 16) | (number[2] << 8) | (number[3]));

            return random.Next(minNumber, maxNumber);
        }

        #endregion
    }
}
