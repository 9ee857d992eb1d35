/*
 * Builds the Footprints tab in Mod Menu: a button that clears every print, a toggle that hides
 * them, five on/off switches bound straight to Plugin's config entries, and then the settings
 * rows. Plugin calls Register once, from Awake, only when the menu's GUID is in
 * Chainloader.PluginInfos and after every config entry is bound, since the rows capture those
 * entries. The settings rows sit in a separate method behind a try, so a menu that lacks those
 * calls loses only them, and the rows registered before it stay.
 */
using System;
using BepInEx.Configuration;
using ModMenu;
using UnityEngine;

namespace Footprints
{
    /// <summary>
    /// Optional. No references to Mod Menu from anywhere else, and never run when the mod is absent
    /// (Plugin checks Chainloader first, and this is its own type, so without the mod nothing here is ever loaded). The menu rows cover the
    /// switches first and the settings after. NoInlining keeps the ModMenu types from being needed when this is not loaded.
    /// </summary>
    internal static class MenuHooks
    {
        /// <summary>
        /// Plugin uses this for its soft dependency and for the Chainloader check, so the menu must
        /// publish exactly this GUID for Register to be called.
        /// </summary>
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";

        /// <summary>
        /// Every row passes this name, so all of them land in the same tab.
        /// </summary>
        private const string Tab = "Footprints";

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // The lambda runs on click: it clears the pool, tagging the clear with its source, and
            // the returned string is the status text shown for it.
            MenuApi.Button(Tab, "Clear all prints", () => { Pool.Clear("Mod Menu"); return "cleared the footprints"; }, false, false, null,
                "every print on this moon and in the ship, on your game");
            // The getter reads Pool.Hidden each time, so the toggle shows the current state even
            // if it is changed elsewhere.
            MenuApi.Toggle(Tab, "Hide prints", () => Pool.Hidden, on => { Pool.SetHidden(on); return on ? "footprints hidden" : "footprints shown"; },
                false, false, null, "they keep being made and fading, just not drawn; until you switch it off or restart");
            // These write to the config entries themselves; Monsters.Tracked reads TrackDogs,
            // TrackGiants, TrackHawks and TrackMasked on every visit, so a switch takes effect on
            // the next frame.
            Switch("Eyeless Dog tracks", Plugin.TrackDogs);
            Switch("Forest Giant tracks", Plugin.TrackGiants);
            Switch("Baboon Hawk tracks", Plugin.TrackHawks);
            Switch("Masked tracks", Plugin.TrackMasked);
            Switch("Mud prints on terrain", Plugin.MudOnTerrain);

            // Settings rows need Mod Menu 0.3.6; without it the rows above still work
            try { RegisterSettings(); } catch (Exception e)
            { Plugin.Log.LogInfo("Footprints: settings rows need Mod Menu 0.3.6 or later (" + e.GetType().Name + ")"); }
        }

        /// <summary>
        /// Kept out of line so its calls to the newer menu members are bound only when this method
        /// is entered, which is inside Register's try; a failure there is logged by exception type
        /// and the plugin carries on.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterSettings()
        {
            MenuApi.Setting(Tab, Plugin.DrawDistance, "Draw distance (m)", false, "prints farther than this aren't drawn; new prints use it at once");
            MenuApi.Setting(Tab, Plugin.VerboseLog, "Log every print", false, "testing: very chatty log");

            // Rarely-needed values go in the advanced panel
            MenuApi.Tuning(() => {
                MenuApi.Setting(Tab, Plugin.PoolSize, "Pool size", false, "how many prints can exist at once; the pool is rebuilt to the new size");
                MenuApi.Setting(Tab, Plugin.Stride, "Stride (m)", false, "metres walked between two prints, 0.4 to 2");
                MenuApi.Setting(Tab, Plugin.SnowFull, "Snow: sharp for (min)");
                MenuApi.Setting(Tab, Plugin.SnowGone, "Snow: gone after (min)");
                MenuApi.Setting(Tab, Plugin.BlizzardFull, "Blizzard: sharp for (min)");
                MenuApi.Setting(Tab, Plugin.BlizzardGone, "Blizzard: gone after (min)");
                MenuApi.Setting(Tab, Plugin.BlizzardWeathers, "Blizzard weathers", false, "weather names, comma-separated; from the next landing");
                MenuApi.Setting(Tab, Plugin.MudFull, "Mud: sharp for (min)");
                MenuApi.Setting(Tab, Plugin.MudGone, "Mud: gone after (min)");
                MenuApi.Setting(Tab, Plugin.BloodFull, "Blood: fresh for (min)");
                MenuApi.Setting(Tab, Plugin.BloodGone, "Blood: gone after (min)");
                MenuApi.Setting(Tab, Plugin.WetWeathers, "Wet weathers", false, "weather names that make mud, comma-separated; from the next landing");
                MenuApi.Setting(Tab, Plugin.MudTags, "Mud tags", false, "surface tags that take mud in wet weather, comma-separated");
                MenuApi.Setting(Tab, Plugin.PuddleTags, "Puddle tags", false, "surface tags that always take mud, comma-separated");
                MenuApi.Setting(Tab, Plugin.BloodSteps, "Blood: bloody steps", false, "prints left after stepping in blood");
                MenuApi.Setting(Tab, Plugin.BloodStepFade, "Blood: fade per step", false, "0.08 = each print 8% fainter, 0 to 0.2");
                MenuApi.Setting(Tab, Plugin.BloodReach, "Blood: reach (m)");
                MenuApi.Setting(Tab, Plugin.MudSheen, "Mud: sheen");
                MenuApi.Setting(Tab, Plugin.MudEdgeLow, "Mud: edge low");
                MenuApi.Setting(Tab, Plugin.MudEdgeHigh, "Mud: edge high");
                MenuApi.Setting(Tab, Plugin.MudColor, "Colour: mud", false, "for new prints");
                MenuApi.Setting(Tab, Plugin.BloodColor, "Colour: blood", false, "for new prints");
                MenuApi.Setting(Tab, Plugin.BloodDryColor, "Colour: dried blood", false, "for new prints");
            });
        }

        /// <summary>
        /// Makes one toggle row for a bool config entry; the closures capture this label and entry,
        /// so each row keeps its own pair, and the status text reads like "Masked tracks: off".
        /// </summary>
        private static void Switch(string label, ConfigEntry<bool> e)
        {
            MenuApi.Toggle(Tab, label, () => e.Value, on => { e.Value = on; return label + ": " + (on ? "on" : "off"); });
        }
    }
}
