// Stand-in for the game's Vintagestory.API.Common (the game is not on this machine): only the
// members the mod and the example call, written from their callers. The stand-in game in Game/
// implements the interfaces.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public static class EnumAppSideExtensions
    {
        public static bool IsClient(this EnumAppSide side) => side == EnumAppSide.Client;
    }

    /// <summary>
    /// The base of every mod's systems; the game calls these in ExecuteOrder on each side.
    /// </summary>
    public abstract class ModSystem
    {
        public virtual double ExecuteOrder() => 0.1;
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IAssetManager Assets { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        IModLoader ModLoader { get; }
        void RegisterEntityBehaviorClass(string className, Type behavior);
        T LoadModConfig<T>(string filename);
        void StoreModConfig<T>(T jsonSerializeableData, string filename);
    }

    public interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface IEventAPI
    {
        long RegisterCallback(Action<float> handler, int millisecondDelay);
        long RegisterGameTickListener(Action<float> handler, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
    }

    public interface IAssetManager
    {
        /// <summary>
        /// Every asset whose path begins with pathBegins, in the given domain or in all, read as T.
        /// </summary>
        Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string pathBegins, string domain = null);
    }

    public interface IModLoader
    {
        bool IsModEnabled(string modID);
    }

    public interface IGameCalendar { }

    public interface IWorldAccessor
    {
        List<EntityProperties> EntityTypes { get; }
        IBlockAccessor BlockAccessor { get; }
        long ElapsedMilliseconds { get; }
        IGameCalendar Calendar { get; }
        IPlayer[] AllPlayers { get; }
    }

    public interface IBlockAccessor
    {
        /// <summary>
        /// The block at pos; air where nothing was placed.
        /// </summary>
        Block GetBlock(BlockPos pos);
    }

    public enum EnumBlockMaterial { Air, Soil, Gravel, Sand, Wood, Leaves, Stone, Ore, Liquid, Snow, Ice, Metal, Plant, Glass, Other }

    public class Block
    {
        public int Id;
        public AssetLocation Code;
        public EnumBlockMaterial BlockMaterial;
        /// <summary>
        /// Indexed by BlockFacing.indexNORTH .. indexDOWN.
        /// </summary>
        public bool[] SideSolid = new bool[6];
        public override string ToString() => Code?.ToString();
    }

    public class AssetLocation : IEquatable<AssetLocation>
    {
        public string Domain { get; }
        public string Path { get; }

        public AssetLocation(string domain, string path)
        {
            Domain = (domain ?? "game").ToLowerInvariant();
            Path = path.ToLowerInvariant();
        }

        public AssetLocation(string domainAndPath) : this(SplitDomain(domainAndPath, "game"), SplitPath(domainAndPath)) { }

        public static AssetLocation Create(string domainAndPath, string defaultDomain = "game")
            => new(SplitDomain(domainAndPath, defaultDomain), SplitPath(domainAndPath));

        private static string SplitDomain(string s, string defaultDomain) => s.Contains(':') ? s[..s.IndexOf(':')] : defaultDomain;
        private static string SplitPath(string s) => s.Contains(':') ? s[(s.IndexOf(':') + 1)..] : s;

        public bool Equals(AssetLocation other) => other != null && Domain == other.Domain && Path == other.Path;
        public override bool Equals(object obj) => Equals(obj as AssetLocation);
        public override int GetHashCode() => HashCode.Combine(Domain, Path);
        public override string ToString() => Domain + ":" + Path;
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        string PlayerName { get; }
        EntityPlayer Entity { get; }
    }

    public class EntityControls
    {
        public bool Sneak;
    }

    public class EntityPlayer : Entity
    {
        public string PlayerUID;
        public EntityControls Controls = new();
        public event Action OnFootStep;
        public event Action<double> OnImpact;

        /// <summary>
        /// Here the camera position is the entity's own position, with no eye height or camera
        /// offset added. The game's CameraPos sits at the player's eyes, above the feet.
        /// </summary>
        public Vec3d CameraPos => Pos.XYZ;

        /// <summary>
        /// In the game the entity raises OnFootStep and OnImpact itself as it walks and lands. In
        /// this stub they fire only when these two methods are called.
        /// </summary>
        internal void FootStep() => OnFootStep?.Invoke();
        internal void Impact(double motionY) => OnImpact?.Invoke(motionY);
    }

    public delegate bool StartAnimationDelegate(ref AnimationMetaData animationMeta, ref EnumHandling handling);

    public class AnimationMetaData
    {
        public string Code;
    }

    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }

    public interface IAnimationManager
    {
        event StartAnimationDelegate OnStartAnimation;
        event Action<string> OnAnimationStopped;
        bool StartAnimation(string configCode);
        void StopAnimation(string code);
    }

    /// <summary>
    /// This class is empty in the stub. The game's DamageSource carries details of a hit, such as
    /// its source and type.
    /// </summary>
    public class DamageSource { }
}
