using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace BradaBex.Core
{
    // CPU usage for a PID: TotalProcessorTime now against the last snapshot taken
    // for that PID, divided by the wall-clock time in between.
    //
    // The first sample for a PID has no baseline, so it waits 500 ms, re-reads the
    // process and measures over that interval instead.
    public static class Cpu
    {
        // pid → (wall time when captured, process time at that moment)
        private static readonly ConcurrentDictionary<int, (
            DateTime At,
            TimeSpan Total)> Last = new ConcurrentDictionary<int, (DateTime, TimeSpan)>();

        /// <summary>
        /// Returns (percent of the whole machine, percent of one core); both are null when there is
        /// no usable interval. Example: 400 ms CPU over 1000 ms on 8 cores gives (5, 40).
        /// </summary>
        public static (double? inst, double? avg) SampleBoth(int pid, TimeSpan total)
        {
            DateTime now = DateTime.UtcNow;
            double? inst = null;
            if (Last.TryGetValue(pid, out (DateTime At, TimeSpan Total) prev))
            {
                double dtMs = (now - prev.At).TotalMilliseconds;
                // Intervals of 200 ms or less are too short to measure; the baseline is still
                // replaced below.
                if (dtMs > 200)
                {
                    // Percent of one core; divided by the core count on return.
                    inst = Math.Round((total - prev.Total).TotalMilliseconds / dtMs * 100, 1);
                }
            }
            // A known PID with a short interval skips this block, so only a PID never seen before
            // pays the 500 ms sleep.
            if (inst == null && !Last.ContainsKey(pid))
            {
                // First-ever sample: no baseline, so take a second reading 500 ms later.
                try
                {
                    using Process p = Process.GetProcessById(pid);
                    // Blocks the calling thread; callers on a UI thread stall for this long on a
                    // first sample.
                    Thread.Sleep(500);
                    p.Refresh();
                    TimeSpan total2 = p.TotalProcessorTime;
                    var now2 = DateTime.UtcNow;
                    double dt = (now2 - now).TotalMilliseconds;
                    if (dt > 50)
                    {
                        inst = Math.Round((total2 - total).TotalMilliseconds / dt * 100, 1);
                    }

                    // The second reading becomes the baseline, so the next call measures from here
                    // rather than from the caller's snapshot.
                    Last[pid] = (now2, total2);
                    // Clamped because a restarted PID can report less processor time than the
                    // stored baseline.
                    inst = Math.Max(0, inst ?? 0);
                    return (Math.Round(inst.Value / Math.Max(1, Environment.ProcessorCount), 1), inst);
                }
                catch { }
            }
            // Reached when a baseline exists, or when the first-sample read failed; either way the
            // snapshot is stored.
            Last[pid] = (now, total);
            if (inst == null)
            {
                return (null, null);
            }
            inst = Math.Max(0, inst.Value);
            return (Math.Round(inst.Value / Math.Max(1, Environment.ProcessorCount), 1), inst);
        }

        /// <summary>
        /// Machine-wide percent only; the first call for a PID can block for 500 ms.
        /// </summary>
        public static double? Sample(int pid, TimeSpan total)
        {
            return SampleBoth(pid, total).inst;
        }
    }
}
