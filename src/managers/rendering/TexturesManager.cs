/*
 * Static store that resolves footprint texture ids into render textures and picks a player's print
 * style. The registry fills low- and high-resolution asset paths and the race and mod mappings.
 * LoadAtlas then loads each path and records the resulting render texture id per texture id.
 * GetTexture and GetPlayerTexture are the draw-time lookups. Because all state is static, Init and
 * Dispose reset it for the whole process.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Footprints.src.managers.rendering
{
    /// <summary>
    /// Central registry for all footprint texture. 
    /// </summary>
    internal class TexturesManager
    {
        /// <summary>
        /// Tells LoadAtlas whether earlier loaded textures exist that must be removed before
        /// reloading.
        /// </summary>
        private static bool atlasLoaded = false;
        private static Dictionary<string, string> Textures_Dictionary_low = new();
        private static Dictionary<string, string> Textures_Dictionary_high = new();
        private static Dictionary<string, int> Textures_ID_Dictionary_low = new();
        private static Dictionary<string, int> Textures_ID_Dictionary_high = new();

        // Player skin & Mods mappings
        private static Dictionary<string, string> PlayerSkinMappings = new();
        private static Dictionary<string, string> PlayerModMappings = new();

        public static void Init()
        {
            Textures_Dictionary_low.Clear();
            Textures_Dictionary_high.Clear();

            PlayerSkinMappings.Clear();
            PlayerModMappings.Clear();
        }

        /// <summary>
        /// TryAdd keeps the first path registered for an id, whereas the player mappings below
        /// overwrite.
        /// </summary>
        public static void RegisterTexturePath_High(string textureId, string texturePath)
            => Textures_Dictionary_high.TryAdd(textureId, texturePath);

        public static void RegisterTexturePath_Low(string textureId, string texturePath)
            => Textures_Dictionary_low.TryAdd(textureId, texturePath);


        // Map skinModel (e.g., "cathair", "longhair") to textureId
        public static void RegisterPlayerSkinMapping(string skinSubstring, string textureId)
        {
            PlayerSkinMappings[skinSubstring] = textureId;
        }

        // Map modId (e.g., "Footprints-Cat") to textureId
        public static void RegisterPlayerModMapping(string modId, string textureId)
        {
            PlayerModMappings[modId] = textureId;
        }

        /// <summary>
        /// Rebuilds both id tables from the current path tables. On a repeat call it first removes
        /// the textures at the registered paths, so that loading below starts them anew.
        /// </summary>
        public static void LoadAtlas(ICoreClientAPI capi)
        {
            if (atlasLoaded)
            {
                foreach (var kvp in Textures_Dictionary_low)
                {
                    capi.Render.RemoveTexture(new AssetLocation("footprints", kvp.Value));
                }
                foreach (var kvp in Textures_Dictionary_high)
                {
                    capi.Render.RemoveTexture(new AssetLocation("footprints", kvp.Value));
                }
            }
            Textures_ID_Dictionary_low.Clear();
            Textures_ID_Dictionary_high.Clear();

            // Paths go through AssetLocation.Create with the "footprints" domain as the default.
            foreach (var kvp in Textures_Dictionary_low)
            {
                AssetLocation assetLoc = AssetLocation.Create(kvp.Value, "footprints");
                Textures_ID_Dictionary_low.TryAdd(kvp.Key, capi.Render.GetOrLoadTexture(assetLoc));
            }
            foreach (var kvp in Textures_Dictionary_high)
            {
                AssetLocation assetLoc = AssetLocation.Create(kvp.Value, "footprints");
                Textures_ID_Dictionary_high.TryAdd(kvp.Key, capi.Render.GetOrLoadTexture(assetLoc));
            }
            atlasLoaded = true;
        }

        /// <summary>
        /// An unknown id falls back to the "fallback" texture of the same resolution; -1 means
        /// neither was loaded, and callers must handle it.
        /// </summary>
        internal static int GetTexture(bool isLowRes, string textureId)
        {
            var dict = isLowRes ? Textures_ID_Dictionary_low : Textures_ID_Dictionary_high;

            if (dict.TryGetValue(textureId, out int texId)) return texId;
            if (dict.TryGetValue("fallback", out int fallbackId)) return fallbackId;

            return -1;
        }

        internal static string GetPlayerTexture(EntityPlayer player)
        {
            // The custom-prints config flag overrides every mapping.
            if (Core.ConfigClient.CustomPlayerPrints) return "playercustom";

            // Mod mappings take priority
            foreach (var mapping in PlayerModMappings)
            {
                if (Core.cApi!.ModLoader.IsModEnabled(mapping.Key))
                    return mapping.Value;
            }

            //iterate through the skin mappings
            string skinModel = player.WatchedAttributes.GetString("skinModel");
            if (!string.IsNullOrEmpty(skinModel))
            {
                foreach (var mapping in PlayerSkinMappings)
                {
                    if (skinModel.Contains(mapping.Key))
                        return mapping.Value;
                }
            }
            return "player";
        }

        /// <summary>
        /// Resetting atlasLoaded means the next LoadAtlas will not try to remove textures.
        /// </summary>
        public static void Dispose()
        {
            atlasLoaded = false;
            Textures_Dictionary_low.Clear();
            Textures_Dictionary_high.Clear();
            Textures_ID_Dictionary_low.Clear();
            Textures_ID_Dictionary_high.Clear();

            PlayerSkinMappings.Clear();
            PlayerModMappings.Clear();
        }
    }
}
