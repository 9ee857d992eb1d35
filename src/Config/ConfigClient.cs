/*
 * Client-only footprint settings, kept in Footprints-Client.json in the mod config folder. They
 * switch prints on and off per kind of entity, set how prints are drawn (opacity, resolution,
 * sneak fade, render distance) and cap how many are kept and drawn.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Footprints.src.Config
{
    public class ConfigClient
    {
        public bool FootprintEffect { get; set; } = true;
        public bool TogglePlayers { get; set; } = true;
        public bool ToggleWhenSneaking { get; set; } = true;
        public bool ToggleAnimals { get; set; } = true;
        public bool ToggleLoreMonster { get; set; } = true;
        public bool ToggleDomesticated { get; set; } = true;
        public bool ToggleAnimalsWhitelist { get; set; } = false;

        /// <summary>
        /// Prefixes of entity codes that leave prints while ToggleAnimalsWhitelist is on.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> AnimalsWhitelist { get; set; } = new() { "game:wolf", "game:deer", "game:chicken" };

        public bool CustomPlayerPrints { get; set; } = false;
        public bool LowResolution { get; set; } = false;
        public bool RequireSneaking { get; set; } = false;

        /// <summary>
        /// Seconds the prints take to fade in and out when RequireSneaking is on.
        /// </summary>
        public float SneakFadeInSpeed { get; set; } = 0.5f;
        public float SneakFadeOutSpeed { get; set; } = 0.5f;
        public float FootprintOpacity { get; set; } = 0.8f;
        public int RenderDistance { get; set; } = 48;
        public int MaxFootprints { get; set; } = 2000;
        public int MaxVisibleFootprints { get; set; } = 1000;
        public float MinimalDistance { get; set; } = 0.2f;
        public float MinimalStepDistance { get; set; } = 0.3f;
        public bool DebugLogging { get; set; } = false;
    }
}
