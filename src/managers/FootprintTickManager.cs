/*
 * Drives every registered footprint behavior from one shared 100 ms client tick instead of one
 * listener per behavior. The first Register call for a given client API creates the listener and
 * resets the list. OnTick calls GlobalStepTick on each behavior and prunes the ones that are
 * inactive, dead or throwing. Dispose clears the state and queues removal of the listener on the
 * main thread.
 */
using Footprints.src.behaviors.client;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Footprints.src.managers
{
    public static class FootprintTickManager
    {
        private static List<EntityFootprintsBehavior> activeBehaviors = new();
        private static long tickListenerId = -1;
        private static ICoreClientAPI? registeredApi = null;

        public static void Register(EntityFootprintsBehavior behavior)
        {
            var capi = Core.cApi;
            if (capi == null || behavior?.entity?.Api == null) return;

            // A different client API instance means a new session, so the list is rebuilt and a
            // fresh listener is registered for that API.
            if (registeredApi != capi)
            {
                activeBehaviors = new();
                tickListenerId = capi.Event.RegisterGameTickListener(OnTick, 100);
                registeredApi = capi;
            }
            // Contains keeps each behavior in the list once; the check is a linear scan.
            if (!activeBehaviors.Contains(behavior))
                activeBehaviors.Add(behavior);
        }

        public static void Unregister(EntityFootprintsBehavior behavior)
        {
            activeBehaviors.Remove(behavior);
        }

        private static void OnTick(float dt)
        {
            // Walking backwards lets RemoveAt drop the current entry without skipping the next
            // one.
            for (int i = activeBehaviors.Count - 1; i >= 0; i--)
            {
                var behavior = activeBehaviors[i];
                if (behavior?.entity == null || !behavior.IsActive || !behavior.entity.Alive)
                {
                    activeBehaviors.RemoveAt(i);
                    continue;
                }
                try
                {
                    behavior.GlobalStepTick(dt);
                }
                catch (Exception ex)
                {
                    Core.cApi!.Logger.Error($"[Footprints] {ex}");
                    // A behavior that throws is logged and dropped; it ticks again only if
                    // Register is called for it again.
                    activeBehaviors.RemoveAt(i);
                }
            }
        }

        public static void Dispose()
        {
            // The API and listener id are copied to locals before the fields reset, so the queued
            // delegate removes the old listener even if Register runs again first.
            var api = registeredApi;
            var id = tickListenerId;
            registeredApi = null;
            tickListenerId = -1;
            activeBehaviors = new();
            api?.Event.EnqueueMainThreadTask(delegate () { api.Event.UnregisterGameTickListener(id); }, "FootprintDisposeTickManager");
        }
    }
}
