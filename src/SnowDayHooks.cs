using System;
using System.Reflection;
using UnityEngine;
using Footprints;

namespace Footprints
{
    // An optional hook into the snow day mod. Everything here is reached through
    // string names and reflection, so neither mod's build depends on the other.
    internal static class SnowDayHooks
    {
        internal const string Guid = "someone.lethalcompany.snowday";

        internal static bool Registered => _query != null;

        delegate bool CoverQuery(Vector3 point, Vector3 normal, Collider collider, out float cover);
        static CoverQuery _query;

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Register(Assembly assembly)
        {
            var api = assembly.GetType("SnowDay.SnowApi");
            // Registers only when Version is exactly the integer 1. A missing type or property
            // gives null and fails this too.
            if (!Equals(api?.GetProperty("Version")?.GetValue(null), 1)) return;
            // The signature must match, including the out float, or GetMethod returns null.
            var query = api.GetMethod("TryGetCover",
                new[] { typeof(Vector3), typeof(Vector3), typeof(Collider), typeof(float).MakeByRefType() });
            var changed = api.GetEvent("Changed");
            if (query == null || changed?.EventHandlerType != typeof(Action<bool>)) return;
            // CreateDelegate throws if the method does not return bool.
            var q = (CoverQuery)Delegate.CreateDelegate(typeof(CoverQuery), query);
            // A static event, so there is no target. Registered turns true only after both the
            // handler and the query are in place.
            changed.AddEventHandler(null, (Action<bool>)Pool.SnowCoverChanged);
            _query = q;
        }

        // Whether the hit lies on snow day's cover, with at least 0.45 of it there.
        internal static bool Covers(RaycastHit hit)
        {
            // Always false when not registered.
            return _query != null && _query.Invoke(hit.point, hit.normal, hit.collider, out float c)
                && c >= 0.45f;
        }
    }
}
