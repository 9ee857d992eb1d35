/*
 * Builds the client-side footprint catalogue once all assets are final. It reads every definition
 * list under config/footprints/ and keys the definitions by lowercased texture id. It then gathers
 * the ids that are actually wanted: definitions that target a race or a mod, three built-in ids,
 * and the texture attribute of entity footprint behaviors. Only those wanted ids are registered.
 * Registration fills the path and player mappings in TexturesManager and the sizes, size types and
 * UV lists in UVCoordStorage, after both stores have been cleared. The atlas loads last, so it
 * sees every registered path.
 */
using Footprints.src.components;
using Footprints.src.managers.rendering;
using System;
using System.Collections.Generic;
using System.Numerics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Footprints.src.managers
{
    /// <summary>
    /// Central registry for all print definitions
    /// </summary>
    public class FootprintRegistry : ModSystem
    {
        /// <summary>
        /// Places this system in the mod-system run order; lower values run earlier.
        /// </summary>
        public override double ExecuteOrder()
        {
            return 0.2;
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            // Only the client draws prints, so on the server nothing is registered and the
            // managers stay empty.
            if (api is not ICoreClientAPI capi) return;

            var definitionsMany = api.Assets.GetMany<List<FootprintDefinition>>(api.Logger, "config/footprints/", null);
            var definitionsDict = new Dictionary<string, FootprintDefinition>();
            var requestedTextures = new HashSet<string>();

            foreach (var kvp in definitionsMany)
            {
                // A config file that yields no list is skipped, and so are its null entries and
                // entries without a texture id.
                if (kvp.Value == null) continue;
                foreach (var def in kvp.Value)
                {
                    if (def != null && !string.IsNullOrEmpty(def.TextureId))
                    {
                        string tId = def.TextureId.ToLowerInvariant();
                        // Ids are lowercased and assigned by indexer, so a later definition with
                        // the same id, in any letter case, replaces an earlier one.
                        definitionsDict[tId] = def;
                        // Definitions that target neither a race nor a mod are registered only if
                        // an entity behavior or the built-in list below asks for their id.
                        if (def.TargetPlayerRaces is { Length: > 0 }) requestedTextures.Add(tId);
                        if (def.TargetModIds is { Length: > 0 }) requestedTextures.Add(tId);
                    }
                }
            }
            // These ids are always requested, so a warning is logged whenever one of them has no
            // definition.
            requestedTextures.Add("fallback"); requestedTextures.Add("player"); requestedTextures.Add("playercustom");


            // Server and client behavior lists of every entity type are both scanned; only the two
            // footprint behavior codes count, and the HashSet collapses repeated texture ids.
            foreach (var entityType in api.World.EntityTypes)
            {
                var behaviorsObj = new List<JsonObject>();

                if (entityType.Server?.BehaviorsAsJsonObj != null)
                    behaviorsObj.AddRange(entityType.Server.BehaviorsAsJsonObj);
                if (entityType.Client?.BehaviorsAsJsonObj != null)
                    behaviorsObj.AddRange(entityType.Client.BehaviorsAsJsonObj);

                foreach (var behavior in behaviorsObj)
                {
                    string? code = behavior["code"]?.AsString(null);
                    if (code == null) continue;
                    if (!(code == "EntityFootprintsBehavior" || code == "EntityFootprintsBehaviorSync")) continue;
                    string? textureId = behavior["attributes"]?["texture"]?.AsString(null);
                    if (!string.IsNullOrEmpty(textureId)) requestedTextures.Add(textureId.ToLowerInvariant());
                }
            }


            // Clearing first means a repeated AssetsFinalize starts from empty tables instead of
            // mixing in old entries.
            TexturesManager.Init();
            UVCoordStorage.InitDict();

            foreach (var textureId in requestedTextures)
            {
                if (definitionsDict.TryGetValue(textureId, out var def))
                {
                   RegisterDefinition(def);
                }
                else
                {
                    // A missing definition is only logged; later texture lookups for that id go to
                    // the "fallback" texture when one is loaded.
                    api.Logger.Warning($"[Footprints] Entity requested footprint texture '{textureId}', but no JSON definiiton was found for it in config/footprints/.");
                }
            }

            // Must run after every RegisterDefinition call, because it turns the registered paths
            // into render textures.
            TexturesManager.LoadAtlas(capi);
        }

        /// <summary>
        /// Copies one definition into both stores, registering each optional field only when
        /// present; image sizes need at least two numbers, taken as width then height, and further
        /// numbers are ignored.
        /// </summary>
        private void RegisterDefinition(FootprintDefinition def)
        {
            string textureId = def.TextureId.ToLowerInvariant();

            if (!string.IsNullOrEmpty(def.TexturePathHigh))
                TexturesManager.RegisterTexturePath_High(textureId, def.TexturePathHigh);
            if(!string.IsNullOrEmpty(def.TexturePathLow))
                TexturesManager.RegisterTexturePath_Low(textureId, def.TexturePathLow);
            if (def.ImageSizeHigh is { Length: >= 2 })
                UVCoordStorage.RegisterImageSize_High(textureId, new Vector2(def.ImageSizeHigh[0], def.ImageSizeHigh[1]));
            if (def.ImageSizeLow is { Length: >= 2 })
                UVCoordStorage.RegisterImageSize_Low(textureId, new Vector2(def.ImageSizeLow[0], def.ImageSizeLow[1]));

            // The size type is registered for every definition, whether or not the config set it.
            UVCoordStorage.RegisterSizeType(textureId, def.SizeType);
            if (def.UvsHigh != null) UVCoordStorage.RegisterPrintTexture_High(textureId, ConvertUvs(def.UvsHigh));
            if(def.UvsLow != null) UVCoordStorage.RegisterPrintTexture_Low(textureId, ConvertUvs(def.UvsLow));


            // Each race entry becomes a substring matched against the player's skinModel; later
            // definitions that target the same race overwrite the mapping.
            if (def.TargetPlayerRaces != null)
                foreach (var skin in def.TargetPlayerRaces)
                    TexturesManager.RegisterPlayerSkinMapping(skin, textureId);

            if (def.TargetModIds != null)
                foreach (var modId in def.TargetModIds)
                    TexturesManager.RegisterPlayerModMapping(modId, textureId);
        }

        /// <summary>
        /// Turns config UV rows into rectangles read as X, Y, width, height. Rows with fewer than
        /// four numbers are dropped and extra numbers are ignored, so [[0,0,32,32],[32,0]] yields a
        /// single variant.
        /// </summary>
        private List<Vector4> ConvertUvs(float[][] uvArray)
        {
            List<Vector4> converted = new List<Vector4>();
            foreach (var uv in uvArray)
            {
                if (uv.Length >= 4)
                    converted.Add(new Vector4(uv[0], uv[1], uv[2], uv[3]));
            }
            return converted;
        }
    }
}
