using System;
using System.Diagnostics;
using System.Linq;

namespace CyviRel.ExternalConnectorHost
{
    /// <summary>
    /// Produces UTC timestamps as a wall-clock baseline plus stopwatch elapsed time. The baseline
    /// is re-anchored to DateTime.UtcNow once more than ResetPeriodInMinutes have elapsed.
    /// </summary>
    public class HighResolutionTimestampSource
    {
        /// <summary>
        /// Reset interval period minutes
        /// </summary>
        public const int ResetPeriodInMinutes = 15;

        DateTime baselineTimestampUtc;
        Stopwatch stopwatch;

        public HighResolutionTimestampSource()
        {
            stopwatch = new Stopwatch();
            // The baseline is taken just before Start, so elapsed time counts from the baseline
            // moment.
            baselineTimestampUtc = DateTime.UtcNow;
            stopwatch.Start();
            if (!Stopwatch.IsHighResolution)
            {
                ProviderErrorReporting.ReportWarning(
                    "CyviRel",
                    ErrorStrings.HighResolutionTimerUnavailable);
            }
        }

        public DateTime GetTimestamp()
        {
            TimeSpan ts = stopwatch.Elapsed;
            DateTime time = this.baselineTimestampUtc.Add(ts);
            // Only elapsed time strictly over the period triggers a reset. At 14 minutes the
            // stopwatch value is used as is; at 16 minutes the baseline is re-anchored.
            if (ts.TotalMinutes > ResetPeriodInMinutes)
            {
                time = ResetBaselineTimestamp(time);
            }
            return time;
        }

        /// <summary>
        /// On OS which do not support high resolution timing, sleeps for a short while so that
        /// consecutive timestamps differ.
        /// </summary>
        public void SleepResolutionTick()
        {
            // Only needed where the stopwatch lacks high resolution; otherwise this returns
            // immediately.
            if (!Stopwatch.IsHighResolution)
            {
                // Sleep for a short while (OS specific resolution) to ensure two separate
                // calls to Stopwatch won't yield the same value as CyviRel will treat them as the
                // same logical timestamp -> no versioning.
                // Note that 20 milliseconds might only be a local solution, a slow system might still cause problems.
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Stopwatch drifts after some time. Result of drifting is that the timestamps for
        /// consecutive calls grow too apart in time. Thus it is necessary to reset the timer and the
        /// base line timestamp. This is suppose to happen at intervals declared by
        /// <see cref="ResetPeriodInMinutes"/>
        /// 
        /// Important detail is that this function holds on to the value of <paramref name="lastTimestamp"/>.
        /// </summary>
        /// <param name="lastTimestamp"></param>
        /// <returns></returns>
        private DateTime ResetBaselineTimestamp(DateTime lastTimestamp)
        {
            // Loops until UtcNow is at least two ticks past lastTimestamp. The new baseline is
            // then never earlier than a timestamp already handed out. For example, with
            // lastTimestamp at 1000 ticks, a UtcNow of 1001 waits and a UtcNow of 1002 is
            // accepted.
            bool repeatCheck = true;
            while (repeatCheck)
            {
                // Assume no repeat, only repeat on logical loss of synchronisation.
                repeatCheck = false;
                // Let's reset on difference in the DateTime.UtcNow, does not
                //  matter whether the time drifts as long as it does not jump back.
                DateTime currentUtc = DateTime.UtcNow;
                // If the currentUtc got stuck to the milliscecond level,
                // then we have to wait in order to ensure that we get a new
                // timestamp. Here we take note of the fact that the passage
                // of time can appear to end if OS system time clock is maintained 
                // by periodic sampling of current time source on NTP timing level.
                if (currentUtc.Ticks <= (lastTimestamp.Ticks + 1))
                {
                    // We show the user timestamps which are reset from the
                    // combination of stopwatch moment and last highest result returned by this
                    // function.
                    System.Threading.Thread.Sleep((int)lastTimestamp.Subtract(currentUtc).TotalMilliseconds + 1);
                    // Sleeps the remaining gap plus one millisecond, then samples UtcNow again.
                    repeatCheck = true;
                    continue;
                }
                // We have a new unique baseline.
                stopwatch.Restart();
                // Set right after Restart so elapsed time restarts from zero at the new baseline.
                this.baselineTimestampUtc = currentUtc;
            }
            return this.baselineTimestampUtc.Add(stopwatch.Elapsed);
        }
    }
}
