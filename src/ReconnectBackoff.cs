namespace CyleNia.ZenbeLio {
    using System;

    /// <summary>Flap-friendly reconnect wait: exponential from 1s to a 30s ceiling, jittered to half-to-full so clients can't sync.</summary>
    public static class ReconnectBackoff {

        public static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);

        /// <summary>The wait before reconnect attempt <paramref name="attempt"/> (0-based), for <paramref name="random"/> in [0,1].</summary>
        public static TimeSpan Delay(int attempt, double random) {
            if (attempt < 0) { attempt = 0; }
            if (random < 0) { random = 0; } else if (random > 1) { random = 1; }
            double ceilingMs = MaxDelay.TotalMilliseconds;
            // Shifts stop at attempt 5, where 1s doubled reaches 32s and the 30s ceiling already
            // wins; this also keeps 1 << attempt from overflowing on large attempts.
            if (attempt < 5) {
                double expMs = BaseDelay.TotalMilliseconds * (1 << attempt);
                if (expMs < ceilingMs) { ceilingMs = expMs; }
            }
            // Wait is 50-100% of the ceiling, e.g. attempt 2 with random 0.5 gives 4000 * 0.75 =
            // 3000 ms.
            return TimeSpan.FromMilliseconds(ceilingMs * (0.5 + 0.5 * random));
        }
    }
}
