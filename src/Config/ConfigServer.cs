/*
 * Server-wide footprint settings, kept in Footprints-Server.json on the server and sent to every
 * client: whether players and animals leave prints, how long prints last, and which block
 * materials take them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Footprints.src.Config
{
    public class ConfigServer
    {
        public bool AffectPlayer { get; set; } = true;
        public bool AffectAnimals { get; set; } = true;
        public bool BroadcastServerConfigs { get; set; } = true;

        /// <summary>
        /// Seconds a print lasts before it has faded out completely.
        /// </summary>
        public int PlayerFootprintLifespan { get; set; } = 120;
        public int AnimalFootprintLifespan { get; set; } = 90;

        /// <summary>
        /// Names of the block materials that take prints, compared without regard to case.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> SurfaceMaterials { get; set; } = new() { "soil", "sand", "gravel", "snow" };
    }
}
