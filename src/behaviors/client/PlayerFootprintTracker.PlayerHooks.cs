/*
 * Hooks footstep and impact handlers onto player entities and unhooks them on detach or disposal.
 * Each player's handlers are keyed by player UID, and the attachedPlayers set stops a second
 * subscription. The exact delegates are stored so they can be removed later, because a new lambda
 * would not match.
 */
using Footprints.src.managers;
using Footprints.src.managers.rendering;
using Vintagestory.API.Client;
using System;
using Vintagestory.API.Common;
using Footprints.src.utils;
using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common.Entities;

namespace Footprints.src.behaviors.client
{
    public partial class PlayerFootprintTracker
    {
        /// <summary>
        /// Keeps the entity with its delegates so removal targets the same object and the same
        /// handler instances.
        /// </summary>
        private readonly Dictionary<string, (EntityPlayer entity, Action footStep, Action<double> impact)> playerHandlers = new();

        private void TryAttachToPlayer(EntityPlayer ep)
        {
            if (ep == null) return;
            if (!attachedPlayers.Add(ep.PlayerUID)) return; // avoid double subscribe

            // Each closure captures its own player, so the shared handlers learn which player
            // stepped or landed.
            Action footStep = () => OnFootStep(ep);
            Action<double> impact = (velocity) => _OnImpact(velocity, ep);
            playerHandlers[ep.PlayerUID] = (ep, footStep, impact);

            ep.OnFootStep += footStep;
            ep.OnImpact += impact;
        }

        private void TryDetachFromPlayer(EntityPlayer ep)
        {
            if (ep == null) return;
            // Detaching a player that was never attached does nothing.
            if (!attachedPlayers.Remove(ep.PlayerUID)) return;

            if (playerHandlers.Remove(ep.PlayerUID, out var handlers))
            {
                handlers.entity.OnFootStep -= handlers.footStep;
                handlers.entity.OnImpact -= handlers.impact;
            }
        }

        public void Dispose()
        {
            capi.Event.OnEntitySpawn -= OnEntitySpawn;
            capi.Event.OnEntityLoaded -= OnEntityLoaded;
            capi.Event.OnEntityDespawn -= OnEntityDespawn;
            capi.Event.UnregisterGameTickListener(statsListenerId);

            foreach (var uid in attachedPlayers)
            {
                // An exception while unhooking one player is swallowed so the loop still unhooks
                // the rest.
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
