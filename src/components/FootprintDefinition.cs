/*
 * Describes one footprint type as a JSON-mapped object: a size type, a texture id, high- and
 * low-resolution texture paths, image sizes and UV sets, plus optional player-race and mod
 * filters.
 */
using Newtonsoft.Json;

namespace Footprints.src.components
{
    /// <summary>
    /// With null handling set to Ignore, null properties are left out when writing JSON, and JSON
    /// nulls are not applied when reading, so the defaults stay in place.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class FootprintDefinition
    {
        public int SizeType { get; set; } = 2;

        public string TextureId { get; set; } = null;

        // Paths
        public string TexturePathHigh { get; set; } = null;
        public string TexturePathLow { get; set; } = null;

        // Image sizes
        public float[] ImageSizeHigh { get; set; } = null;
        public float[] ImageSizeLow { get; set; } = null;

        // UVs (one or two variants)
        public float[][] UvsHigh { get; set; } = null;
        public float[][] UvsLow { get; set; } = null;

        public string[] TargetPlayerRaces { get; set; } = null;

        /// <summary>
        /// Optional mod source - lets you have different footprint types from the same animal, one from your mod and one from another mod, or one for a vanilla animal + one for a modded animal
        /// </summary>
        public string[] TargetModIds { get; set; } = null;
    }
}
