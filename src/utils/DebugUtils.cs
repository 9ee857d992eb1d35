/*
 * Lays out one debug footprint for every registered texture variant except fallback, in a grid in
 * front of the player, and logs a legend that maps each 1-based (column,row) cell to its texture
 * and variant. The grid axes are snapped to the nearest quarter turn of the player's yaw. Each
 * mark goes through FootprintRenderer.AddFootprint, so that method's caps and spacing rules still
 * apply.
 */
using System;
using System.Linq;
using Footprints;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Footprints.src.utils;

internal static class DebugUtils
{
    /// <summary>
    /// Cell spacing in blocks; with eight columns, a row runs from 0.6 to 4.8 blocks from the
    /// origin along u.
    /// </summary>
    private const float GRID_SPACING = 0.6f;
    private const int GRID_COLUMNS = 8;
    private const float STARTING_RIGHT_OFFSET = 0.6f;

    public static void SpawnDebugGrid(ICoreClientAPI capi, FootprintRenderer renderer, Vec3d origin)
    {
        if (capi?.World?.Player?.Entity is null || renderer is null) return;
        var allTextures = Footprints.src.managers.rendering.UVCoordStorage.GetAllTextureIds().Where(t => t != "fallback").ToList();

        int idx = 0;

        capi.Logger.Notification("[Footprints Debug] ===== GRID LEGEND =====");
        // Yaw is rounded to a multiple of pi/2 (for example, 1.0 rad becomes pi/2), so the grid
        // lines up with the block axes; u runs along a row and v runs across rows.
        float dir = (float)(Math.Round(capi.World.Player.Entity.Pos.Yaw / (System.Math.PI / 2)) * (System.Math.PI / 2));
        float s = (float)Math.Sin(dir);
        float c = (float)Math.Cos(dir);
        float ux = -c, uz = s;
        float vx =  s, vz = c;

        foreach (var texName in allTextures)
        {
            // registered variants per texture id
            int texVariants = Footprints.src.managers.rendering.UVCoordStorage.GetVariantCount(texName, false);
            for (int ti = 0; ti < texVariants; ti++)
            {
                // For example, idx 10 gives gridX 2 and gridY 1, so du is 1.8, dv is 0.6 and the
                // legend cell is (3,2).
                int gridY = idx / GRID_COLUMNS;
                int gridX = idx % GRID_COLUMNS;
                int tileCol = gridX + 1;  // 1-based
                int row = gridY + 1;          // 1-based

                    var du = GRID_SPACING + gridX * GRID_SPACING;
                    var dv = gridY * GRID_SPACING;

                // Y is the floor of the origin's Y plus 0.02, which places the mark just above
                // that block level.
                var pos = new Vec3f((float)origin.X + du * ux + dv * vx, (float)Math.Floor(origin.Y) + 0.02f, (float)origin.Z + du * uz + dv * vz);

                if (texVariants > 1)
                    capi.Logger.Notification($"[Footprints Debug] ({tileCol},{row}) -> {texName} [variant {ti}]");
                else
                    capi.Logger.Notification($"[Footprints Debug] ({tileCol},{row}) -> {texName}");

                // A failure on one cell is logged and the loop continues, so one bad texture does
                // not stop the rest of the grid.
                try
                {
                    if (Footprints.src.managers.rendering.TexturesManager.GetTexture(false, texName) == -1)
                        capi.Logger.Warning($"[Footprints Debug] Missing texture atlas for [{texName}]");

                    renderer.AddFootprint(capi.World.Player.Entity, pos, dir, false, false, 1.0f, texName, ti, 1.0f);
                }
                catch (Exception ex)
                {
                    capi.Logger.Error($"[Footprints Debug] Failed spawning debug footprint [{texName}] variant [{ti}] : {ex}");
                }

                // idx counts every cell laid out, including cells AddFootprint rejected, so the
                // total logged below is the number of cells attempted.
                idx++;
            }
        }

        capi.Logger.Notification("[Footprints Debug] =======================");
        capi.Logger.Notification($"[Footprints Debug] Spawned {idx} debug footprints.");
    }
}
