using Footprints.src.managers;
using Footprints.src.managers.rendering;
using Vintagestory.API.Client;
using System;
using Vintagestory.API.Common;
using Footprints.src.utils;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Footprints.components.Footprints;
using Vintagestory.API.Common.Entities;

namespace Footprints.src.behaviors.client
{
    /// <summary>
    /// Listens to footstep and impact events of every player entity on the client and places
    /// footprints through the renderer, alternating feet across steps.
    /// </summary>
    public class PlayerFootprintTracker
    {
        public bool AffectPlayer = true;

        private readonly ICoreClientAPI capi;
        private readonly FootprintRenderer renderer;
        private bool leftNext = false;

        private readonly LODManager lodManager = new();

        private readonly HashSet<string> attachedPlayers = new();

        /// <summary>
        /// Keeps the exact delegate instances per player so the same ones can be unsubscribed
        /// later; a fresh lambda would not match the subscribed one.
        /// </summary>
        private readonly Dictionary<string, (EntityPlayer entity, Action footStep, Action<double> impact)> playerHandlers = new();

        private const float StepOffset = 0.15f;

        public PlayerFootprintTracker(ICoreClientAPI capi, FootprintRenderer renderer)
        {
            this.capi = capi;
            this.renderer = renderer;

            if (capi.Side.IsClient())
            {
                // Deferred by 2000 ms, so handlers and the first attach run once the world and
                // player list exist rather than at construction.
                capi.Event.RegisterCallback((dt) =>
                {
                    capi.Event.OnEntitySpawn += OnEntitySpawn;
                    capi.Event.OnEntityLoaded += OnEntityLoaded;
                    capi.Event.OnEntityDespawn += OnEntityDespawn;

                    // Attach to existing players (including self)
                    EntityPlayer player = capi.World.Player?.Entity;
                    TryAttachToPlayer(player);
                    foreach (var p in capi.World.AllPlayers)
                    {
                        TryAttachToPlayer(p.Entity);
                    }

                    // Processing gets the local player entity, which may be null if it has not
                    // spawned yet.
                    lodManager.StartFootprintProcessing(player, renderer);
                    capi.Event.RegisterGameTickListener((dt) => { lodManager.statsLogger.TryLog(); }, 1010);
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
            // Only disconnects detach; other despawn reasons keep the handlers attached.
            if (reasonData.Reason == EnumDespawnReason.Disconnect && entity is EntityPlayer ep)
            {
                TryDetachFromPlayer(ep);
            }
        }

        private void TryAttachToPlayer(EntityPlayer ep)
        {
            if (ep == null) return;
            // Add returns false for a UID already tracked, so spawn and load events for the same
            // player never subscribe twice.
            if (!attachedPlayers.Add(ep.PlayerUID)) return; // avoid double subscribe

            Action footStep = () => OnFootStep(ep);
            Action<double> impact = (velocity) => _OnImpact(velocity, ep);
            playerHandlers[ep.PlayerUID] = (ep, footStep, impact);

            ep.OnFootStep += footStep;
            ep.OnImpact += impact;
        }

        private void TryDetachFromPlayer(EntityPlayer ep)
        {
            if (ep == null) return;
            if (!attachedPlayers.Remove(ep.PlayerUID)) return;

            if (playerHandlers.Remove(ep.PlayerUID, out var handlers))
            {
                handlers.entity.OnFootStep -= handlers.footStep;
                handlers.entity.OnImpact -= handlers.impact;
            }
        }

        private void _OnImpact(double velocity, EntityPlayer player)
        {
            // Only negative (downward) velocities make prints; the value is then turned positive.
            if (velocity >= 0) return;
            velocity *= -1;

            // Hard landings above 0.15 always leave both feet; landings between 0.111 and 0.15
            // leave one print only while moving in both positive X and Z, otherwise both.
            if (velocity > 0.15)
            {
                OnFootStep(player, true);
            }
            else if (velocity > 0.111)
            {
                if (player.Pos.Motion.X > 0.0002 && player.Pos.Motion.Z > 0.0002)
                {
                    OnFootStep(player);
                }
                else OnFootStep(player, true);
            }
        }

        private Vec3f OnFootStep(EntityPlayer player, bool dual = false)
        {
            // Any disabled setting, a dead or airborne player, or sneaking with sneak prints off
            // leaves no print and returns null.
            if (!AffectPlayer || !Core.ConfigClient.FootprintEffect || !Core.ConfigClient.TogglePlayers || player == null || !player.Alive 
                || renderer == null || !player.OnGround || player.Controls.Sneak && !Core.ConfigClient.ToggleWhenSneaking)
            {
                return null;
            }

            Vec3d playerpos = player.Pos.XYZ.Clone();
            float yaw = (float)player.Pos.Yaw;
            var result = yaw * GameMath.RAD2DEG;
            Vec3f res = null;

            int runs = dual ? 2 : 1;

            // The starting foot is captured once so the second print of a pair is always the
            // opposite foot, even though leftNext flips in between.
            var rememberLeft = leftNext;
            Vec3f posFirstStep = null;
            Vec3f firststepCorrected = null;

            EPrintTexture ePrintTexture = TexturesManager.GetPlayerTexture(player);

            for (int i = 0; i < runs; i++)
            {
                var left = i == 0 ? rememberLeft : !rememberLeft;
                float posOffset = StepOffset;

                if (i == 1)
                {
                    int textureIndex = UVCoordStorage.GetInitTextureIndex(ePrintTexture, Core.ConfigClient.LowResolution);

                    firststepCorrected = Footprint.GetGroundedPos(playerpos, yaw, StepOffset, leftNext, ePrintTexture, textureIndex);

                    // If the second grounded position lands within squared distance 0.02 of the
                    // first, the prints would overlap, so it is shifted sideways by StepOffset at
                    // yaw plus a quarter turn and the foot is flipped.
                    if (posFirstStep != null && firststepCorrected != null && posFirstStep.DistanceSq(firststepCorrected.X, firststepCorrected.Y, firststepCorrected.Z) < 0.02)
                    {
                        posOffset = StepOffset;
                        left = !left;
                        var angleOffset = yaw + MathF.Tau / 4;

                        Vec3d playerposCopy = playerpos.Clone();
                        playerposCopy.X += posOffset * MathF.Sin(angleOffset);
                        playerposCopy.Z += posOffset * MathF.Cos(angleOffset);
                        firststepCorrected = Footprint.GetGroundedPos(playerposCopy, yaw, StepOffset, leftNext, ePrintTexture, textureIndex);
                    }
                    res = renderer.AddFootprint(player, firststepCorrected, result, true, left, 1, ePrintTexture, textureIndex);
                }
                else
                {
                    int textureIndex = UVCoordStorage.GetInitTextureIndex(ePrintTexture, Core.ConfigClient.LowResolution);

                    posFirstStep = Footprint.GetGroundedPos(playerpos, yaw, StepOffset, leftNext, ePrintTexture, textureIndex);
                    res = renderer.AddFootprint(player, posFirstStep, result, true, left, 1, ePrintTexture, textureIndex);
                }

                // The foot only alternates when the renderer actually placed a print; a null
                // result keeps the same foot for the next step.
                if (res != null)
                {
                    leftNext = !leftNext;
                }
            }
            return res;
        }

        public void Dispose()
        {
            foreach (var uid in attachedPlayers)
            {
                try
                {
                    if (playerHandlers.TryGetValue(uid, out var handlers))
                    {
                        handlers.entity.OnFootStep -= handlers.footStep;
                        handlers.entity.OnImpact -= handlers.impact;
                    }
                }
                catch (Exception) { }
            }

            lodManager.StopFootprintProcessing();
        }
    }

}
