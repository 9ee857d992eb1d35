/*
 * Runs a background cleanup loop on the thread pool. Once per second it walks a snapshot of the
 * renderer's footprints in slices spread over 80% of the cycle. Expired prints are removed, and
 * per-slice counts and timings go to LODStatsLogger. StartFootprintProcessing cancels any earlier
 * loop before it starts a new one; StopFootprintProcessing only cancels.
 */
using components.Footprints;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Common;

namespace Footprints.src.managers
{
    internal class LODManager
    {
        /// <summary>
        /// Created with whatever Core.cApi holds when this manager is constructed.
        /// </summary>
        public LODStatsLogger statsLogger = new(Core.cApi);

        private CancellationTokenSource footprintCheckCts;
        private Task footprintCheckTask;

        private int IntervalMs;
        private int FrameSlices;
        private EntityPlayer Player;
        private FootprintRenderer Renderer;

        public void StartFootprintProcessing(EntityPlayer player, FootprintRenderer renderer)
        {
            Player = player;
            Renderer = renderer;
            UpdateBatchParameters();

            // Cancelling the previous source ends the old loop at its next token check or delay,
            // so only one loop keeps working.
            footprintCheckCts?.Cancel();
            footprintCheckCts = new CancellationTokenSource();
            var token = footprintCheckCts.Token;
            footprintCheckTask = Task.Run(() => FootprintProcessorLoop(token));
        }

        /// <summary>
        /// Cancellation is requested but not awaited, so a slice that is running may finish first.
        /// </summary>
        public void StopFootprintProcessing()
        {
            footprintCheckCts?.Cancel();
            footprintCheckCts = null;
        }

        private void UpdateBatchParameters()
        {
            IntervalMs = 1000; // 1 second the cycle
            var timeBudget = IntervalMs * 0.8;
            // With the 1000 ms interval, the 800 ms budget divided by 50 gives 16 slices; the
            // clamp keeps the result between 1 and 20.
            FrameSlices = Math.Clamp((int)(timeBudget / 50.0), 1, 20);
        }

        async Task FootprintProcessorLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await ProcessFootprintsInSlicesAsync(token);
                }
                catch (Exception ex)
                {
                    Core.cApi.Logger.Error("FootprintProcessorLoop exception: {0}", ex);
                }
                // This wait is outside the try, so a cancellation here throws and ends the loop.
                await Task.Delay(IntervalMs, token);
            }
        }
        async Task ProcessFootprintsInSlicesAsync(CancellationToken token)
        {
            // A missing renderer, player or calendar, or a paused game, skips this cycle; the loop
            // still waits and tries again.
            if (Renderer?.footprints == null || Player == null || Core.cApi?.World?.Calendar == null || Core.cApi.IsGamePaused) return;

            // Prints added after the snapshot is taken are handled in the next cycle.
            var snapshot = Renderer.footprints.Values.ToList();
            if (snapshot.Count == 0) return;

            int totalFootprints = snapshot.Count;
            // Example: 100 prints over 16 slices gives ceil(6.25) = 7 per slice, so 15 slices
            // cover them, each followed by an 800/16 = 50 ms pause.
            int footprintsPerSlice = Math.Max(1, (int)Math.Ceiling(snapshot.Count / (double)FrameSlices));
            double sliceDelayMs = (IntervalMs * 0.8) / FrameSlices;

            int slice = 0, processedIndex = 0;
            int processedTotal = 0, invalidTotal = 0;

            while (slice < FrameSlices && processedIndex < totalFootprints)
            {
                if (token.IsCancellationRequested) break;
                if (Core.cApi?.World?.Calendar == null) break;

                int endIndex = Math.Min(processedIndex + footprintsPerSlice, totalFootprints);

                int processed = 0, invalid = 0;
                var sw = System.Diagnostics.Stopwatch.StartNew();

                for (int i = processedIndex; i < endIndex; i++)
                {
                    // Cancellation or a lost world mid-slice returns at once and skips the stats
                    // sample for that slice.
                    if (token.IsCancellationRequested || Core.cApi?.World?.Calendar == null) return;

                    var fp = snapshot[i];

                    if (fp == null) continue;
                    processed++;
                    if (fp.IsExpired)
                    {
                        // An expired print leaves both the renderer's id table and the per-block
                        // index that RemoveFootprint maintains.
                        Renderer.footprints.TryRemove(fp.Id, out _);
                        FootprintRenderer.RemoveFootprint(fp);
                        invalid++;
                        continue;
                    }
                }
                sw.Stop();

                processedTotal += processed;
                invalidTotal += invalid;

                // (double-check before logging)
                if (Core.cApi?.World?.Calendar != null && !token.IsCancellationRequested)
                    statsLogger.AddCycleSample(totalFootprints, Renderer.GetVisibleFootprintCount(),
                        processed, invalid, 1, sw.Elapsed.TotalMilliseconds);

                // The pause is truncated to whole milliseconds; a cancellation here throws up to
                // the loop.
                await Task.Delay((int)sliceDelayMs, token);

                processedIndex = endIndex;
                slice++;
            }
        }
    }
}
