// Stand-in for the game's Vintagestory.API.Common.Entities (the game is not on this machine):
// entities, their behaviours and types, with only the members the mod calls.
using System.Collections.Generic;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public long EntityId;
        public AssetLocation Code;
        public EntityProperties Properties;
        public ICoreAPI Api;
        public IWorldAccessor World => Api?.World;
        public EntityPos Pos = new();
        public bool Alive = true;
        public bool OnGround = true;
        public SyncedTreeAttribute WatchedAttributes = new();
        public IAnimationManager AnimManager;

        internal readonly List<EntityBehavior> behaviors = new();
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public Vec3d Motion = new();
        public Vec3d XYZ => new(X, Y, Z);
    }

    /// <summary>
    /// The game's EntityBehavior also has per-tick hooks such as OnGameTick; this one has only the
    /// initialize, load, spawn, despawn and death hooks shown.
    /// </summary>
    public abstract class EntityBehavior
    {
        public Entity entity;
        protected EntityBehavior(Entity entity) { this.entity = entity; }

        public abstract string PropertyName();
        public virtual void Initialize(EntityProperties properties, JsonObject attributes) { }
        public virtual void OnEntityLoaded() { }
        public virtual void OnEntitySpawn() { }
        public virtual void OnEntityDespawn(EntityDespawnData despawn) { }
        public virtual void OnEntityDeath(DamageSource damageSourceForDeath) { }
    }

    public class EntityProperties
    {
        public AssetLocation Code;
        public EntityClientProperties Client;
        public EntityServerProperties Server;
    }

    public class EntityClientProperties
    {
        public JsonObject[] BehaviorsAsJsonObj;
        public float SizeGrowthFactor;
    }

    public class EntityServerProperties
    {
        public JsonObject[] BehaviorsAsJsonObj;
    }

    public enum EnumDespawnReason { Death, OutOfRange, Unload, Disconnect, Removed }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
    }
}
