using System;

namespace Maestro.Library
{
    /// <summary>
    /// Hands out UTC timestamps that always move forward: each value is later than every value
    /// handed out before it, even when the clock has not moved.
    /// </summary>
    public static class TimestampProvider
    {
        private static readonly object _syncObject = new object();
        private static long _lastTicks = 0;

        public static DateTime GetCurrentTimestamp()
        {
            lock (_syncObject)
            {
                long ticks = DateTime.UtcNow.Ticks;
                if (ticks <= _lastTicks)
                {
                    ticks = _lastTicks + 1;
                }
                _lastTicks = ticks;
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        public static long GetCurrentTimeTicks()
        {
            return GetCurrentTimestamp().Ticks;
        }
    }
}
