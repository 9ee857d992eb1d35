/*
 * Gathers per-slice samples from LODManager and, when TryLog is called with debug logging on,
 * writes a summary notification at most once every five seconds of its own stopwatch, then resets
 * the counters. The first such TryLog call spawns a debug grid near the player and returns without
 * logging.
 */
using System;
using System.Diagnostics;
using Vintagestory.API.Client;
using Footprints.src.utils;

namespace Footprints.src.managers
{
    internal class LODStatsLogger
    {
        private readonly ICoreClientAPI capi;
        private int topPrints;
        private int visiblePrints;
        private int processedPrints;
        private int invalidCount;
        private int frameSlices;
        private double totalSliceTimeMs;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private double lastLogTime;
        private const double LogIntervalSec = 5.0; // log every 5s
        private bool visualDebug = true;
        public LODStatsLogger(ICoreClientAPI capi)
        {
            this.capi = capi;
            stopwatch.Start();
        }

        public void AddCycleSample(int total, int visible, int processed, int invalid, int slices, double sliceTimeMs)
        {

            // Compared before topPrints is raised, so visiblePrints stays paired with the sample
            // that had the highest total; for totals 50, 80, 70 it keeps the visible count from
            // the 80 sample.
            visiblePrints = (total > topPrints ? visible : visiblePrints);

            topPrints = Math.Max(topPrints, total);
           
            processedPrints += processed;
            invalidCount += invalid;
            frameSlices += slices;
            totalSliceTimeMs += sliceTimeMs;
        }

        public void TryLog()
        {
            if (!Core.ConfigClient.DebugLogging) return;

            if (visualDebug)
            {
                // The grid is placed at an offset of (2, -1, 2) from the player, and only once per
                // logger.
                DebugUtils.SpawnDebugGrid(Core.cApi!, Core.renderer!, Core.cApi!.World.Player.Entity.Pos.XYZ.AddCopy(2f, -1f, 2f));
                visualDebug = false;
                return;
            }

            double now = stopwatch.Elapsed.TotalSeconds;
            // lastLogTime starts at 0, so the first summary can appear only five seconds after the
            // logger was constructed.
            if (now - lastLogTime < LogIntervalSec) return;
            lastLogTime = now;

            // Guards the average against division by zero when no samples arrived.
            int slices = frameSlices == 0 ? 1 : frameSlices;
            double visiblePercent = (topPrints > 0) ? (visiblePrints / (double)topPrints * 100.0) : 0;

            // The divisor is the sum of the slices values; each sample is one slice, so ten samples
            // divide by 10.
            var avgSliceTime = totalSliceTimeMs / slices;
            
            int max = Core.ConfigClient.MaxFootprints, maxV = Core.ConfigClient.MaxVisibleFootprints;
            // The processed count is shown per second, as the floor of the total over five
            // seconds; 52 processed prints show as 10.
            capi.Logger.Notification(
                $"[FootprintsLOD] total={topPrints}(Max:{max}), visible={visiblePrints}(Max:{maxV}) ({visiblePercent:F1}%), "
                + $"processed={Math.Floor(processedPrints / LogIntervalSec)}, invalid={invalidCount}, "
                + $"slices={frameSlices}, avgSlice={avgSliceTime:F2}ms | in the last {LogIntervalSec}s"
            );

            // reset counters
            topPrints = 0;
            visiblePrints = processedPrints = invalidCount = frameSlices = 0;
            totalSliceTimeMs = 0;
        }
    }
}
