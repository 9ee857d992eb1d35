/*
 * Places player footprints on the client from the game's own footstep and impact events. Setup
 * runs 2000 ms after construction. It subscribes to entity spawn, load and despawn, hooks every
 * known player once by UID, starts the LOD manager's footprint processing around the local player
 * and logs its stats every 1010 ms. A footstep places one print on the alternating side, and a
 * hard landing places two, one per side. Every print goes through the shared FootprintRenderer and
 * is gated by the AffectPlayer flag and the client toggles.
 */
using Footprints.src.managers;
using Footprints.src.managers.rendering;
using components.Footprints;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Footprints.src.behaviors.client
{
    public partial class PlayerFootprintTracker
    {
        private readonly ICoreClientAPI capi;
        private readonly FootprintRenderer renderer;
        private readonly LODManager lodManager = new LODManager();
        private bool leftNext = false;
        /// <summary>
        /// UIDs of players whose events are hooked; when HashSet.Add returns false, a second
        /// subscription is skipped if both spawn and load fire for the same player.
        /// </summary>
        private readonly HashSet<string> attachedPlayers = new HashSet<string>();
        private long statsListenerId;

        private const float StepOffset = 0.15f;
        /// <summary>
        /// OnFootStep returns null without placing anything while this is false.
        /// </summary>
        public bool AffectPlayer = true;

        public PlayerFootprintTracker(ICoreClientAPI capi, FootprintRenderer renderer)
        {
            this.capi = capi;
            this.renderer = renderer;

            if (capi.Side.IsClient())
            {
                // Everything in this callback runs once, 2000 ms after construction; players
                // already present then are picked up by the loop over AllPlayers.
                capi.Event.RegisterCallback(delegate (float dt)
                {
                    capi.Event.OnEntitySpawn += OnEntitySpawn;
                    capi.Event.OnEntityLoaded += OnEntityLoaded;
                    capi.Event.OnEntityDespawn += OnEntityDespawn;

                    // If the local player also appears in AllPlayers, the UID set keeps it from
                    // being hooked twice.
                    EntityPlayer playerEntity = capi.World.Player?.Entity;

                    TryAttachToPlayer(playerEntity);

                    foreach (var player in capi.World.AllPlayers)
                    {
                        TryAttachToPlayer(player.Entity);
                    }

                    lodManager.StartFootprintProcessing(playerEntity, renderer);

                    statsListenerId = capi.Event.RegisterGameTickListener(dt =>
                    {
                        lodManager.statsLogger.TryLog();
                    }, 1010); // every 1010 ms
                }, 2000);

            }
        }

        private void OnEntitySpawn(Entity entity)
        {
            TryAttachToPlayer(entity as EntityPlayer);
        }

        private void OnEntityLoaded(Entity entity)
        {
            TryAttachToPlayer(entity as EntityPlayer);
        }

        private void OnEntityDespawn(Entity entity, EntityDespawnData reasonData)
        {
            // Every despawn releases a player, so the entity that is loaded for it later, as when
            // it comes back into view range, is hooked again.
            if (entity is EntityPlayer ep) TryDetachFromPlayer(ep);
        }

        private void _OnImpact(double velocity, EntityPlayer player)
        {
            // Only downward impacts count, and the speed is negated to a positive size. Example:
            // −0.2 becomes 0.2, which is above 0.15, so two prints are placed. −0.12 becomes 0.12,
            // which gives a single print if both X and Z motion exceed 0.0002 and two otherwise.
            // At 0.111 or less nothing is placed.
            if (velocity >= 0) return;
            velocity *= -1;
            if (velocity > 0.15)
            {
                OnFootStep(player, true);
                return;
            }
            if (velocity > 0.111)
            {
                if (player.Pos.Motion.X > 0.0002 && player.Pos.Motion.Z > 0.0002)
                {
                    OnFootStep(player);
                    return;
                }
                OnFootStep(player, true);
                return;
            }
        }


        ///<summary>
        /// Handles player footsteps by adding footprints to the existing renderer
        ///</summary>
        private Vec3f OnFootStep(EntityPlayer player, bool dual = false)
        {
            if (!AffectPlayer || !Core.ConfigClient.FootprintEffect || !Core.ConfigClient.TogglePlayers || player == null || !player.Alive || player.Pos == null)
                return null;

            if (renderer == null) return null;

            // No print is placed while the player is off the ground.
            if (!player.OnGround) return null;

            if (player.Controls.Sneak && !Core.ConfigClient.ToggleWhenSneaking)
                return null;

            Vec3d pos = player.Pos.XYZ.Clone();
            float yaw = player.Pos.Yaw;
            float yawDeg = yaw * GameMath.RAD2DEG;

            Vec3f last = null;

            // A dual step places both feet: the first print on the current side and the second on
            // the opposite side.
            int footprintCount = dual ? 2 : 1;
            bool baseLeft = leftNext;

            Vec3f prevGrounded = null;
            Vec3f props = null;
            string playerTexture = TexturesManager.GetPlayerTexture(player);
            for (int i = 0; i < footprintCount; i++)
            {
                bool dualLeft = (i == 0) ? baseLeft : !baseLeft;

                float adjustableStepOffset = StepOffset;

                if (i == 1)
                {
                    int index = UVCoordStorage.GetInitTextureIndex(playerTexture, Core.ConfigClient.LowResolution);

                    props = Footprint.GetGroundedPos(pos, yaw, StepOffset, leftNext, playerTexture, index);

                    // If the second print would land within about 0.14 blocks of the first
                    // (squared distance below 0.02), its side flag is flipped again and its
                    // grounded position recomputed before it is placed.
                    if (prevGrounded != null && props != null && prevGrounded.DistanceSq(props.X, props.Y, props.Z) < 0.02)
                    {
                        adjustableStepOffset = StepOffset;
                        dualLeft = !dualLeft;

                        // update pos up 1 in amount of left or right step then get grounded

                        float newOffset = yaw + MathF.PI / 2;
                        Vec3d newPos = pos.Clone();
                        newPos.X += adjustableStepOffset * MathF.Sin(newOffset);
                        newPos.Z += adjustableStepOffset * MathF.Cos(newOffset);

                        props = Footprint.GetGroundedPos(newPos, yaw, StepOffset, leftNext, playerTexture, index);
                    }

                    last = renderer.AddFootprint(player, props, yawDeg, true, dualLeft, 1f, playerTexture, index, 1f);
                }

                else
                {
                    int index = UVCoordStorage.GetInitTextureIndex(playerTexture, Core.ConfigClient.LowResolution);
                    prevGrounded = Footprint.GetGroundedPos(pos, yaw, StepOffset, leftNext, playerTexture, index);

                    last = renderer.AddFootprint(player, prevGrounded, yawDeg, true, dualLeft, 1f, playerTexture, index, 1f);
                }

                // leftNext flips after each placed print, so a dual step that places both prints
                // leaves the side where it started for the next footstep.
                if (last != null)
                {
                    leftNext = !leftNext;
                }
            }

            // Returns the last placement's result, which is null when that placement failed or
            // when any check rejected the step.
            return last;
        }
    }
}
