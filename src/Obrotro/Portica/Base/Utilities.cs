using System;

namespace Obrotro.Portica.Base
{
    public static class Utilities
    {
        /// <summary>
        /// Time between two Environment.TickCount values taken as uint; the unsigned difference
        /// stays right when the counter wraps around (every 49.7 days).
        /// </summary>
        public static TimeSpan ElapsedTimeSpan(uint startTick, uint endTick)
        {
            return TimeSpan.FromMilliseconds(unchecked(endTick - startTick));
        }
    }
}
