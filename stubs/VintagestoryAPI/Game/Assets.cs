// Stand-in game (the game is not on this machine): assets read from each loaded mod's assets/
// folder (assets/<domain>/<path>), the lang entries, and the few vanilla entity types that the
// example and tests spawn, with every mod's JSON patches applied to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace Vintagestory.StandIn
{
    public class AssetManager : IAssetManager
    {
        private readonly List<string> roots = new();

        public void AddFolder(string assetsFolder) => roots.Add(assetsFolder);

        private IEnumerable<(AssetLocation Location, string File)> All()
            => from root in roots.Where(Directory.Exists)
               from domainDir in Directory.GetDirectories(root)
               from file in Directory.GetFiles(domainDir, "*", SearchOption.AllDirectories)
               select (new AssetLocation(Path.GetFileName(domainDir), Path.GetRelativePath(domainDir, file).Replace('\\', '/')), file);

        public string Find(AssetLocation location) => All().FirstOrDefault(a => a.Location.Equals(location)).File;

        public Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null)
        {
            var result = new Dictionary<AssetLocation, T>();
            foreach (var (location, file) in All())
            {
                if (!location.Path.StartsWith(pathBegins) || (domain != null && location.Domain != domain)) continue;
                try
                {
                    result[location] = JsonConvert.DeserializeObject<T>(File.ReadAllText(file));
                }
                catch (JsonException e)
                {
                    logger.Error($"Failed loading asset {location}: {e.Message}");
                }
            }
            return result;
        }

        /// <summary>
        /// The text of a lang key ("domain:key") from the mods' lang/en.json files.
        /// </summary>
        public string Lang(ILogger logger, string key, object[] args)
        {
            var location = AssetLocation.Create(key);
            foreach (var (file, entries) in GetMany<Dictionary<string, string>>(logger, "lang/en.json", location.Domain))
            {
                if (entries.TryGetValue(location.Path, out var text)) return string.Format(text, args);
            }
            return key;
        }

        /// <summary>
        /// The game's entity files hold far more; these keep only the code, a size growth factor
        /// and one or two behaviours, so a patch path must pass through nodes present in these
        /// strings.
        /// </summary>
        private static readonly Dictionary<string, string> VanillaEntities = new()
        {
            ["game:entities/humanoid/player.json"] = "{ code: 'player', client: { behaviors: [] }, server: { behaviors: [] } }",
            ["game:entities/land/wolf.json"] = "{ code: 'wolf', client: { sizeGrowthFactor: 1.0, behaviors: [{ code: 'interpolateposition' }] }, server: { behaviors: [{ code: 'health' }] } }",
            ["game:entities/land/deer.json"] = "{ code: 'deer', client: { sizeGrowthFactor: 1.2, behaviors: [{ code: 'interpolateposition' }] }, server: { behaviors: [{ code: 'health' }] } }",
            ["game:entities/land/chicken.json"] = "{ code: 'chicken', client: { sizeGrowthFactor: 0.5, behaviors: [{ code: 'interpolateposition' }] }, server: { behaviors: [{ code: 'health' }] } }",
            ["game:entities/lore/drifter.json"] = "{ code: 'drifter', client: { behaviors: [{ code: 'interpolateposition' }] }, server: { behaviors: [{ code: 'health' }] } }",
        };

        /// <summary>
        /// The vanilla entity types with the "add" operations of every mod's patches/*.json applied.
        /// </summary>
        public List<EntityProperties> LoadEntityTypes(ILogger logger)
        {
            var documents = VanillaEntities.ToDictionary(e => new AssetLocation(e.Key), e => JObject.Parse(e.Value));
            foreach (var (patchFile, operations) in GetMany<JArray>(logger, "patches/"))
            {
                foreach (var operation in operations.OfType<JObject>())
                {
                    var target = new AssetLocation((string)operation["file"]);
                    if ((string)operation["op"] != "add" || !documents.TryGetValue(target, out var document))
                    {
                        logger.Warning($"Patch in {patchFile} not applied: {operation["op"]} on {target}");
                        continue;
                    }
                    Add(document, (string)operation["path"], operation["value"].DeepClone());
                }
            }
            return documents.Values.Select(document => new EntityProperties
            {
                Code = new AssetLocation((string)document["code"]),
                Client = new EntityClientProperties
                {
                    BehaviorsAsJsonObj = Behaviors(document["client"]),
                    SizeGrowthFactor = (float?)document["client"]?["sizeGrowthFactor"] ?? 0f
                },
                Server = new EntityServerProperties { BehaviorsAsJsonObj = Behaviors(document["server"]) }
            }).ToList();
        }

        private static JsonObject[] Behaviors(JToken side)
            => (side?["behaviors"] as JArray)?.Select(b => new JsonObject(b)).ToArray() ?? Array.Empty<JsonObject>();

        /// <summary>
        /// JSON-patch "add": the last segment "-" appends to an array, a number inserts, a name sets
        /// a property.
        /// </summary>
        private static void Add(JToken document, string path, JToken value)
        {
            var segments = path.Trim('/').Split('/');
            JToken node = document;
            foreach (var segment in segments[..^1]) node = node is JArray array ? array[int.Parse(segment)] : node[segment];

            string last = segments[^1];
            if (node is JArray target)
            {
                if (last == "-") target.Add(value);
                else target.Insert(int.Parse(last), value);
            }
            else ((JObject)node)[last] = value;
        }
    }
}
