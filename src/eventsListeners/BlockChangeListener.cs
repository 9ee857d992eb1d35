/*
 * Removes prints whose ground has changed under them. When the block at pos changes, it checks two
 * cells: the cell above pos, for prints standing on the changed block, and pos itself. In each
 * cell it asks Footprint.ShouldSpawnFootprint whether a print is still valid there. A null answer
 * expires every print in that cell and removes it from the renderer.
 */
using components.Footprints;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Footprints.src.eventsListeners
{
    class BlockChangeListener
    {
        // Listen to Block Changes event
        public static void OnBlockChanged(BlockPos pos, Block oldBlock)
        {
            // A change whose old block code starts with game:tallgrass returns at once and leaves
            // every print untouched.
            if (oldBlock?.Code != null && oldBlock.Code.ToString().StartsWithFast("game:tallgrass")) return;
            // Case when there's a print in the new block (pos) with matching sizeType of Tall Grass
            if (FootprintRenderer.footprintsByBlock.TryGetValue(pos.UpCopy(), out var footprintsInBlock))
            {
                // Works on a copy, so the loop is unaffected if RemoveFootprint alters the stored
                // collection.
                foreach (var fp in footprintsInBlock.ToList())
                {
                    // The check uses only the position, never fp, so all prints in the cell get
                    // the same verdict.
                    if (Footprint.ShouldSpawnFootprint(pos, true) == null)
                    {
                        fp.IsExpired = true;
                        FootprintRenderer.RemoveFootprint(fp);
                    }
                }
            }
            // Case when the current block (pos) is replaced by a tallgrass (or other non-fully solid blocks)..
            // The prints in pos stand on the block below it, which must still take them with pos free above
            if (FootprintRenderer.footprintsByBlock.TryGetValue(pos, out var footprintsInNewBlock))
            {
                foreach (var fp in footprintsInNewBlock.ToList())
                {
                    if (Footprint.ShouldSpawnFootprint(pos.DownCopy(), true) == null)
                    {
                        fp.IsExpired = true;
                        FootprintRenderer.RemoveFootprint(fp);
                    }
                }
            }
        }
    }
}
