/*
 * Client-side behavior that lays footprints behind moving animals and other non-player entities.
 * Initialize keeps one active instance per entity by priority, reads the entity's step distance,
 * size and texture, and listens for the server's moving flag. Each change of that flag, filtered
 * by client toggles and the animal whitelist, registers or unregisters the behavior with
 * FootprintTickManager. GlobalStepTick measures horizontal speed and the distance since the last
 * print. When that distance exceeds a randomized step length, it places an alternating left or
 * right print through the shared renderer.
 */
using Footprints.src.behaviors.server;
using Footprints.src.Config;
using Footprints.src.managers;
using components.Footprints;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Footprints.src.managers.rendering;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Footprints.src.behaviors.client
{
    public class EntityFootprintsBehavior : EntityBehavior, IDisposable
    {
        public int Priority { get; private set; } = 1;
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Flips only after a print is actually placed, so a failed placement keeps the same side
        /// for the next attempt.
        /// </summary>
        private bool leftNext = false;

        private static readonly ConditionalWeakTable<Entity, EntityFootprintsBehavior> ActiveInstances = new ConditionalWeakTable<Entity, EntityFootprintsBehavior>();
        private float stepDistance = 1f;
        private float sizeMultiplier = 1f;
        /// <summary>
        /// Starts at the origin, so the first qualifying tick normally places a print at once
        /// unless the entity is near the world origin.
        /// </summary>
        private Vec3d lastStepPos = new Vec3d();
        private static readonly Random Ran = new Random(); // Shared static random

        private const float StepOffset = 0.15f;
        /// <summary>
        /// A horizontal speed below MinSpeed places nothing. Speeds between MinSpeed and MaxSpeed
        /// map linearly onto 0–1, and that value drives both the print velocity and the step
        /// spacing.
        /// </summary>
        private const float MinSpeed = 0.001f;
        private const float MaxSpeed = 0.015f;

        private bool isLore = false;

        private string texture;

        public EntityFootprintsBehavior(Entity entity) : base(entity) { }
        public override string PropertyName() => "footprints";

        private bool ResolvePriority(JsonObject attributes)
        {
            Priority = attributes["attributes"]["priority"].AsInt(1);

            // A newcomer with equal or lower priority deactivates itself, and Initialize then
            // stops before reading any further attributes.
            lock (ActiveInstances)
            {
                if (ActiveInstances.TryGetValue(entity, out var existing))
                {
                    if (existing.Priority >= Priority)
                    {
                        IsActive = false;
                        return false;
                    }

                    existing.IsActive = false;
                    existing.Dispose();

                    ActiveInstances.Remove(entity);
                    ActiveInstances.Add(entity, this);
                }
                else
                {
                    ActiveInstances.Add(entity, this);
                }
            }

            return true;
        }

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);

            if (!ResolvePriority(attributes)) return;

            isLore = attributes["attributes"]["isLore"].AsBool(false);

            // Step distance defaults to 1.5 when the entity's attributes do not set one.
            stepDistance = attributes["attributes"]["stepDistance"].AsFloat(1.5f);
            sizeMultiplier = attributes["attributes"]["sizeMultiplier"].AsFloat(1f);

            // Lowercased so texture lookups always see one key form; "fallback" is used when no
            // texture is given.
            texture = attributes["attributes"]["texture"].AsString("fallback").ToLowerInvariant();

            // Only the client reacts to the moving flag; on the server this behavior keeps its
            // settings but registers no listener.
            if (entity.Api is ICoreClientAPI)
            {
                entity.WatchedAttributes.RegisterModifiedListener(EntityFootprintsBehaviorSync.WA_isMoving, OnAnimationChange);
            }
        }

        public override void OnEntityLoaded()
        {
            base.OnEntityLoaded();

            if (!IsActive) return;

            // Reading the flag once on load or spawn catches entities that were already moving
            // before the listener could fire.
            if (entity.Api is ICoreClientAPI) OnAnimationChange();
        }

        public override void OnEntitySpawn()
        {
            base.OnEntitySpawn();

            if (!IsActive) return;

            if (entity.Api is ICoreClientAPI) OnAnimationChange();
        }

        private void OnAnimationChange()
        {
            if (!Core.ConfigClient.FootprintEffect)
                return;

            // Entities whose generation attribute is above zero are skipped unless
            // ToggleDomesticated is on.
            if (entity.WatchedAttributes.GetInt("generation", 0) > 0 && !Core.ConfigClient.ToggleDomesticated)
                return;

            if (entity.WatchedAttributes.GetBool(EntityFootprintsBehaviorSync.WA_isMoving, false))
            {
                if (Core.ConfigClient.ToggleAnimalsWhitelist)
                {
                    bool isAllowed = false;

                    // Whitelist entries are treated as prefixes of the entity code, and the loop
                    // stops at the first match; ToList iterates over a copy of the list.
                    foreach (string animal in Core.ConfigClient.AnimalsWhitelist.ToList())
                    {
                        isAllowed = entity.Code.ToString().StartsWithFast(animal);

                        if (isAllowed) break;
                    }

                    if (!isAllowed) return;
                }

                FootprintTickManager.Register(this);
            }
            else
            {
                FootprintTickManager.Unregister(this);
            }
        }

        private bool SpawnFootprint(float speed)
        {
            // Example: a speed of 0.008 gives (0.008 − 0.001) / 0.014 = 0.5; speeds above 0.015
            // clamp to 1.
            float velocity = GameMath.Clamp((speed - MinSpeed) / (MaxSpeed - MinSpeed), 0f, 1f);
            Vec3d pos = entity.Pos.XYZ.Clone();
            float yaw = entity.Pos.Yaw;
            float yawDeg = yaw * GameMath.RAD2DEG;

            int index = UVCoordStorage.GetInitTextureIndex(texture, Core.ConfigClient.LowResolution);

            var groundedPos = Footprint.GetGroundedPos(pos, yaw, StepOffset, leftNext, texture, index);

            // A null result from AddFootprint means nothing was placed, and in that case the side
            // does not flip.
            bool success = Core.renderer.AddFootprint(entity, groundedPos, yawDeg, false, leftNext, velocity, texture, index, sizeMultiplier) != null;

            if (success)
            {
                leftNext = !leftNext;
            }

            return success;
        }

        public void GlobalStepTick(float dt)
        {

            if (!IsActive)
                return;

            if (!Core.ConfigClient.ToggleAnimals || entity == null || !entity.Alive)
                return;

            if (isLore && !Core.ConfigClient.ToggleLoreMonster)
                return;

            Vec3d currentPos = entity.Pos.XYZ;
            Vec3d motion = entity.Pos.Motion;
            float speed = (float)Math.Sqrt(motion.X * motion.X + motion.Z * motion.Z);

            if (speed < MinSpeed) return;

            // Example: with stepDistance 1.5 and speed 0.008, the pause factor is Lerp(0.6, 2.0,
            // 0.5) = 1.3. A random variance of 1.0 then gives a threshold of MinimalStepDistance +
            // 1.5 × 1.0 × 1.3 = MinimalStepDistance + 1.95. Because the variance ranges from 0.3
            // to 1.8, the spacing changes from print to print.
            float animDirVariance = GameMath.Lerp(0.3f, 1.8f, (float)Ran.NextDouble());
            float adaptivePauseDistance = GameMath.Lerp(0.6f, 2.0f, GameMath.Clamp((speed - MinSpeed) / (MaxSpeed - MinSpeed), 0f, 1f));

            float randomizedStepDistance = Core.ConfigClient.MinimalStepDistance + (stepDistance * animDirVariance) * adaptivePauseDistance;

            if (currentPos.DistanceTo(lastStepPos) >= randomizedStepDistance)
            {
                // lastStepPos moves only on success, so a failed print is tried again on the next
                // tick.
                if (SpawnFootprint(speed))
                    lastStepPos.Set(currentPos);
            }
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            Dispose();
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);
            Dispose();
        }

        /// <summary>
        /// Also called when a higher-priority instance takes over, which removes the replaced
        /// instance from FootprintTickManager.
        /// </summary>
        public void Dispose()
        {
            IsActive = false;

            FootprintTickManager.Unregister(this);
        }
    }
}
