/*
 * Runs on each footprint-bearing entity and turns its animations into a single moving flag that
 * clients can read. Initialize keeps only one active instance per entity, chosen by priority. Once
 * the entity loads or spawns, the behavior hooks the animation manager's start and stop events. A
 * started animation whose code contains a step keyword is recorded, and the flag in the watched
 * attributes is set and marked dirty; the flag is cleared when the last recorded step animation
 * stops. Despawn and death unhook the events and clear the flag.
 */
using Footprints.src.Config;
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Footprints.src.behaviors.server
{
    public class EntityFootprintsBehaviorSync : EntityBehavior
    {
        /// <summary>
        /// Maps each entity to its winning behavior without keeping the entity alive; the lock
        /// serializes Initialize calls that compete for the same entity.
        /// </summary>
        private static readonly ConditionalWeakTable<Entity, EntityFootprintsBehaviorSync> ActiveInstances = new ConditionalWeakTable<Entity, EntityFootprintsBehaviorSync>();

        public int Priority { get; private set; } = 1;
        public bool IsActive { get; private set; } = true;

        /// <summary>
        /// Matched as substrings of the lowercased animation code, so a code such as "sprint-run"
        /// counts through "run", and landing counts as a step too.
        /// </summary>
        private static readonly string[] stepAnimations = new[] { "walk", "run", "run2", "hopping", "trot", "galop", "move", "land" };

        /// <summary>
        /// Watched attribute key shared with the client behavior, which listens for changes to it.
        /// </summary>
        public static string WA_isMoving = "footprintsIsMoving";

        private IAnimationManager animMgr;
        private bool isMoving;
        /// <summary>
        /// Lowercased codes of the step animations now playing. The flag drops only when this set
        /// becomes empty, so stopping "walk" while "run" still plays keeps the entity moving.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> activeStepAnims = new System.Collections.Generic.HashSet<string>();

        public EntityFootprintsBehaviorSync(Entity entity) : base(entity) { }

        public override string PropertyName() => "footprints";

        public override void Initialize(EntityProperties properties, JsonObject attributes)
        {
            base.Initialize(properties, attributes);
            Priority = attributes["attributes"]["priority"].AsInt(1);

            lock (ActiveInstances)
            {
                // Higher priority wins. An existing instance with priority 1 is disposed and
                // replaced by a newcomer with priority 2, while a newcomer with equal or lower
                // priority marks itself inactive and leaves the existing one in place. Remove
                // comes before Add because the table rejects a key that is already present.
                if (ActiveInstances.TryGetValue(entity, out var existing))
                {
                    if (existing.Priority >= Priority)
                    {
                        IsActive = false;
                        return;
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
        }

        public override void OnEntityLoaded()
        {
            base.OnEntityLoaded();

            if (!IsActive) return;

            OnEntityFullyLoaded();
        }

        public override void OnEntitySpawn()
        {
            base.OnEntitySpawn();

            if (!IsActive) return;

            OnEntityFullyLoaded();
        }

        private void OnEntityFullyLoaded()
        {
            if (entity.AnimManager != null)
            {
                TryAttachAnimEvents();
            }
            else
            {
                // When the animation manager is not ready yet, one retry is scheduled after 2000
                // ms; if it is still null then, TryAttachAnimEvents just returns.
                entity.Api.Event.RegisterCallback(delegate (float dt) { TryAttachAnimEvents(); }, 2000);
            }
        }

        public void TryAttachAnimEvents()
        {
            // The animMgr check keeps the handlers from being attached twice when both load and
            // spawn fire.
            if (!IsActive || animMgr != null) return;

            animMgr = entity.AnimManager;
            if (animMgr == null) return;

            animMgr.OnStartAnimation += OnAnimationStart;
            animMgr.OnAnimationStopped += OnAnimationStop;
        }

        private bool OnAnimationStart(ref AnimationMetaData meta, ref EnumHandling handling)
        {
            if (!IsActive) return true;

            // With animals disabled in the server settings, or the entity dead or without a world,
            // nothing is recorded.
            if (!Core.ConfigServer.AffectAnimals || entity == null || !entity.Alive || entity.World == null) return true;
            if (meta == null || string.IsNullOrEmpty(meta.Code)) return true;

            string code = meta.Code.ToLowerInvariant();
            foreach (var key in stepAnimations)
            {
                if (code.Contains(key))
                {
                    activeStepAnims.Add(code);
                    isMoving = true;
                    // MarkPathDirty queues the changed attribute so it is sent to clients.
                    entity.WatchedAttributes.SetBool(WA_isMoving, true);
                    entity.WatchedAttributes.MarkPathDirty(WA_isMoving);
                    break;
                }
            }

            return true;
        }

        private void OnAnimationStop(string code)
        {
            if (!IsActive || !isMoving) return;

            // Only a stop whose lowercased code was recorded counts; stopping an animation that is
            // not a step leaves the flag alone.
            if (activeStepAnims.RemoveWhere(a => a == code.ToLowerInvariant()) > 0 && activeStepAnims.Count == 0)
            {
                isMoving = false;
                entity.WatchedAttributes.SetBool(WA_isMoving, false);
                entity.WatchedAttributes.MarkPathDirty(WA_isMoving);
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

        private void Dispose()
        {
            // Clearing IsActive first makes any handler invocation that arrives afterwards return
            // early.
            IsActive = false;

            if (animMgr != null)
            {
                animMgr.OnStartAnimation -= OnAnimationStart;
                animMgr.OnAnimationStopped -= OnAnimationStop;
            }

            activeStepAnims.Clear();
            if (isMoving)
            {
                isMoving = false;
                entity.WatchedAttributes.SetBool(WA_isMoving, false);
                entity.WatchedAttributes.MarkPathDirty(WA_isMoving);
            }
        }
    }
}
