/*
 * Replaces the game's footprints with this mod's: Harmony prefixes stop the vanilla footprint pool
 * from being built and force DropBlood's leaveFootprint off, postfixes clear this mod's pool on
 * ResetPooledObjects and ShipHasLeft, and each Masked is handed to Monsters once its Start has
 * run. Plugin.Awake binds all config entries into static fields first, then applies the patches,
 * then registers the Mod Menu and snow-day hooks only if those plugins are loaded, and finally
 * creates the hidden Runner object. The static entries are shared with Monsters and MenuHooks,
 * which read their .Value when used.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using ModMenu;
using UnityEngine;

namespace Footprints
{
    /// <summary>
    /// Our pools replace the vanilla ones: vanilla's aren't instantiated and vanilla's own footprints are switched off. Our prints are cleared
    /// whenever the pooled objects are reset and when the ship leaves, and every Masked is handed to Monsters as it starts.
    /// </summary>
    [HarmonyPatch]
    static class Patches
    {
        /// <summary>
        /// A Harmony prefix returning false skips the original method, so the vanilla pooled
        /// footprint objects are never instantiated.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "InstantiateFootprintsPooledObjects")]
        [HarmonyPrefix]
        static bool NoVanillaPool() { return false; }

        /// <summary>
        /// The ref parameter is rewritten before DropBlood runs; the rest of DropBlood still runs
        /// as normal.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "DropBlood")]
        [HarmonyPrefix]
        static void NoVanillaPrint(ref bool leaveFootprint) { leaveFootprint = false; }   // vanilla's bloody footprints are off; ours take their place

        // Clear our prints whenever the pooled objects are reset
        [HarmonyPatch(typeof(StartOfRound), "ResetPooledObjects")]
        [HarmonyPostfix]
        static void ClearOnReset(bool destroy) { Pool.Clear(destroy ? "ResetPooledObjects (ship reset)" : "ResetPooledObjects", !destroy); }

        /// <summary>
        /// Postfix, so the Masked has finished its own Start; AddMasked skips nulls and duplicates,
        /// and Monsters follows these even when they are absent from RoundManager's spawned list.
        /// </summary>
        [HarmonyPatch(typeof(MaskedPlayerEnemy), "Start")]
        [HarmonyPostfix]
        static void TrackMasked(MaskedPlayerEnemy __instance) { Monsters.AddMasked(__instance); }

        // On the ship lifting off: the prints on the moon go with it
        [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
        [HarmonyPostfix]
        static void ClearOnLeave() { Pool.Clear("ShipHasLeft", true); }
    }

    /// <summary>
    /// The soft dependencies make BepInEx load Snow Day and Mod Menu before this plugin when they
    /// are installed, without requiring them, so both are already in Chainloader.PluginInfos when
    /// Awake checks. The GUID matches the Harmony id below, and the version string is repeated in
    /// the load message.
    /// </summary>
    [BepInPlugin("zenlebex.lethalcompany.footprints", "Footprints", "0.1.3")]
    [BepInDependency("zenlebex.lethalcompany.snowday", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first in Awake so anything logging later, including MenuHooks' fallback message, has
        /// a logger.
        /// </summary>
        internal static ManualLogSource Log;

        // Performance
        internal static ConfigEntry<int> PoolSize;
        /// <summary>
        /// All these entries are null until Awake binds them, so code that reads them, such as
        /// Monsters and MenuHooks, must run after Awake.
        /// </summary>
        internal static ConfigEntry<float> DrawDistance;

        // The prints themselves
        internal static ConfigEntry<float> Stride;
        /// <summary>
        /// Each Full/Gone pair is two ages in minutes: a print stays sharp until the first and has
        /// faded out by the second; with the snow defaults that is sharp for 2 minutes and gone at
        /// 6.
        /// </summary>
        internal static ConfigEntry<float> SnowFull, SnowGone;
        internal static ConfigEntry<float> BlizzardFull, BlizzardGone;
        internal static ConfigEntry<string> BlizzardWeathers;
        internal static ConfigEntry<float> MudFull, MudGone;
        internal static ConfigEntry<float> BloodFull, BloodGone;
        internal static ConfigEntry<float> MudSheen, MudEdgeLow, MudEdgeHigh;
        internal static ConfigEntry<string> WetWeathers;
        internal static ConfigEntry<string> MudTags;
        internal static ConfigEntry<string> PuddleTags;
        internal static ConfigEntry<bool> MudOnTerrain;
        internal static ConfigEntry<int> BloodSteps;          // prints left after stepping in blood or next to a body (0 = off)
        internal static ConfigEntry<float> BloodStepFade;     // each print this fraction fainter than the one before
        internal static ConfigEntry<float> BloodReach;        // a foot this close to a body or pool picks up blood (metres)
        internal static ConfigEntry<UnityEngine.Color> MudColor, BloodColor, BloodDryColor;

        // Who leaves tracks
        internal static ConfigEntry<bool> TrackDogs, TrackGiants, TrackHawks, TrackMasked;

        internal static ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// Created by the field initialiser; PatchAll in Awake applies every [HarmonyPatch] class
        /// in this assembly under this id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.footprints");

        private void Awake()
        {
            Log = Logger;
            // AcceptableValueRange makes BepInEx clamp out-of-range values, so a hand-edited
            // PoolSize of 5000 is read as 1000 and one of 10 as 50.
            PoolSize = Config.Bind("Performance", "PoolSize", 400, new ConfigDescription(
                "Prints that can be on the ground at once, shared by everyone. When it runs out the oldest print is reused "
                + "(vanilla keeps 250 snow prints). Takes effect on the next moon.", new AcceptableValueRange<int>(50, 1000)));
            DrawDistance = Config.Bind("Performance", "DrawDistance", 40f, new ConfigDescription(
                "Prints further away than this (metres) are not drawn.", new AcceptableValueRange<float>(10f, 200f)));
            // Monsters.StrideOf returns this for the Masked, while dog, giant and hawk strides are
            // fixed in code; Monsters skips a step longer than four strides, so at 0.8 a jump
            // above 3.2 m leaves no print.
            Stride = Config.Bind("Prints", "Stride", 0.8f, new ConfigDescription(
                "Metres walked between two prints (left, right, left...).", new AcceptableValueRange<float>(0.4f, 2f)));
            SnowFull = Config.Bind("Fade", "SnowFullMinutes", 2f, "Snow prints stay sharp for this long (minutes)...");
            SnowGone = Config.Bind("Fade", "SnowGoneMinutes", 6f, "...then fill in and are gone at this age (minutes).");
            BlizzardFull = Config.Bind("Fade", "BlizzardFullMinutes", 1f, "In a blizzard, snow prints stay sharp for this long (minutes)...");
            BlizzardGone = Config.Bind("Fade", "BlizzardGoneMinutes", 3f, "...and are gone at this age (minutes).");
            BlizzardWeathers = Config.Bind("Fade", "BlizzardWeathers", "Blizzard, Snowfall",
                "Weather names (comma-separated, any case) that count as a blizzard. Vanilla has no blizzard weather; these are "
                + "the names modded weathers use.");
            MudFull = Config.Bind("Fade", "MudFullMinutes", 1f, "Mud prints stay sharp for this long (minutes)...");
            MudGone = Config.Bind("Fade", "MudGoneMinutes", 4f, "...and are gone at this age (minutes).");
            BloodFull = Config.Bind("Fade", "BloodFullMinutes", 1f, "Blood prints stay fresh for this long (minutes), then dry to brown...");
            BloodGone = Config.Bind("Fade", "BloodGoneMinutes", 5f, "...and are gone at this age (minutes).");
            WetWeathers = Config.Bind("Mud", "WetWeathers", "Rainy, Stormy, Flooded",
                "Weather names (comma-separated, any case) that turn the ground to mud. Modded weathers can be added by name.");
            MudTags = Config.Bind("Mud", "MudTags", "Grass, Gravel",
                "Footstep surface tags (comma-separated) that take mud prints in wet weather, besides terrain.");
            MudOnTerrain = Config.Bind("Mud", "MudOnTerrain", true, "Terrain takes mud prints in wet weather.");
            PuddleTags = Config.Bind("Mud", "PuddleTags", "Puddle", "Tags that always take mud prints, in any weather and inside.");
            // 0 turns bloody steps off: Monsters.Step only picks up blood when this is above zero,
            // and a pick-up resets that monster's count to this value.
            BloodSteps = Config.Bind("Blood", "BloodSteps", 12, new ConfigDescription(
                "Prints left after stepping in blood or next to a body.", new AcceptableValueRange<int>(0, 50)));
            BloodStepFade = Config.Bind("Blood", "BloodStepFade", 0.08f, new ConfigDescription(
                "How much fainter each bloody print is than the one before (0.08 = 8%).", new AcceptableValueRange<float>(0f, 0.2f)));
            BloodReach = Config.Bind("Blood", "BloodReach", 0.6f, new ConfigDescription(
                "A foot this close (metres) to a blood pool or a body picks up blood.", new AcceptableValueRange<float>(0.2f, 2f)));
            MudColor = Config.Bind("Colours", "Mud", new Color(0.045f, 0.03f, 0.02f, 1f), "Tint of mud prints (dark wet mud, so it shows on brown dirt).");
            MudSheen = Config.Bind("Mud", "MudSheen", 0.85f, new ConfigDescription("Wet gloss of mud prints (decal smoothness; 0 = matt).", new AcceptableValueRange<float>(0f, 1f)));
            MudEdgeLow = Config.Bind("Mud", "MudEdgeLow", 0.35f, new ConfigDescription(
                "Mud prints: print-texture alpha below this is cut away (with MudEdgeHigh, makes crisp sole edges).", new AcceptableValueRange<float>(0f, 1f)));
            MudEdgeHigh = Config.Bind("Mud", "MudEdgeHigh", 0.6f, new ConfigDescription(
                "Mud prints: print-texture alpha above this is full strength.", new AcceptableValueRange<float>(0f, 1f)));
            BloodColor = Config.Bind("Colours", "Blood", new Color(0.38f, 0.02f, 0.02f, 1f), "Tint of fresh blood prints.");
            BloodDryColor = Config.Bind("Colours", "BloodDry", new Color(0.22f, 0.09f, 0.05f, 1f), "Tint of blood prints once they start to fade.");
            TrackDogs = Config.Bind("Monsters", "EyelessDogs", true, "Eyeless Dogs leave paw prints.");
            TrackGiants = Config.Bind("Monsters", "ForestGiants", true, "Forest Giants leave huge bare footprints.");
            TrackHawks = Config.Bind("Monsters", "BaboonHawks", true, "Baboon Hawks leave three-toed claw prints.");
            TrackMasked = Config.Bind("Monsters", "Masked", true, "The Masked leave ordinary crew boot prints, like a player's.");
            VerboseLog = Config.Bind("Testing", "VerboseLog", false, "Log every print placed (very chatty; for testing).");

            // Patching comes after binding, so no patched game method can reach a config entry
            // that is still null.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // MenuHooks is only touched once the menu is known to be loaded, so its ModMenu
            // references are never resolved without it.
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();

            // Snow day hooks, when that mod is loaded
            if (Chainloader.PluginInfos.TryGetValue("zenlebex.lethalcompany.snowday", out PluginInfo snowDay) && snowDay.Instance != null)
                SnowDayHooks.Register(snowDay.Instance.GetType().Assembly);

            // The Runner lives on its own object, kept across scene loads and hidden from the
            // hierarchy and from saving; it is what calls Monsters.Update once per frame.
            GameObject runner = new GameObject("Footprints.Runner");
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<Runner>();

            Log.LogInfo("Footprints 0.1.3 loaded.");
        }
    }
}
