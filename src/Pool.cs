using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Footprints
{
    // A ring of pooled projectors, one list shared by every print on the level.
    //
    // One shared list because a shared list is what lets the ship clean up: when the
    // ship is pulled to orbit every print outside it is cleared.
    //
    // A print on the ship is parented to the transform the caller gives, so it moves
    // with the ship rather than floating in world space above a ship that has moved on.
    //
    // Ageing is done here, so the whole cycle is in one file and in seconds.
    // Clearing happens when a print ages out and when the scene ends it.
    public static class Pool
    {
        // Per-frame work here is a clock read rather than an object's Update.
        public const float TickSeconds = 0.5f;
        private static float _nextTick;

        // Lifted a little above the surface.
        private const float Lift = 0.45f;

        /// <summary>
        /// Parallel arrays indexed by slot. Ensure replaces all of them together, so every one
        /// always has the same length as Projectors.
        /// </summary>
        public static DecalProjector[] Projectors = new DecalProjector[0];
        public static float[] Born = new float[0];
        public static float[] Full = new float[0];
        public static float[] Gone = new float[0];
        public static float[] Strength = new float[0];
        public static int[] Owner = new int[0];
        public static bool[] Live = new bool[0];
        public static bool[] OnShip = new bool[0];
        // Whether the material has been switched to the dried colour yet, so it is
        // switched once per print rather than every tick.
        public static bool[] Dried = new bool[0];
        // Kind is fixed for the life of a slot; Tick reads it to dry blood prints.
        public static PrintKind[] Kind = new PrintKind[0];
        // What outline each live print has, so its dried material is looked up
        // for the same shape.
        public static PrintShape[] Shape = new PrintShape[0];

        // Whether a print was made on snow day's cover, so it lapses when the
        // cover goes.
        static bool[] _onSnowCover = new bool[0];

        // Materials by shape and kind, made once and shared by every projector.
        static readonly Material[,] _mats = new Material[4, 4];
        static GameObject _root;
        /// <summary>
        /// Ring cursor. The next print always takes this slot, live or not, so the oldest print is
        /// the one overwritten.
        /// </summary>
        static int _next;

        public static bool Hidden { get; private set; }
        public static int Placed;
        public static int Recycled;
        static Material _vanilla;
        static Vector3 _baseSize;

        // Sideways offset of each foot from the line of travel, scaled with the shape.
        const float SideStep = 0.11f;

        public static Vector3 BaseSize => _baseSize;
        public static int Capacity => Projectors.Length;
        public static int LiveCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Live.Length; i++)
                    if (Live[i]) n++;
                return n;
            }
        }

        /// <summary>
        /// Fraction of a print still showing, with full and gone as ages in seconds. With full 60
        /// and gone 120, age 90 gives 0.5. The two early returns also keep gone equal to full from
        /// dividing by zero.
        /// </summary>
        public static float FadeAt(float age, float full, float gone)
        {
            if (age <= full) return 1f;    // hold until the snow has covered it
            if (age >= gone) return 0f;    // melted away
            return 1f - ((age - full) / (gone - full));
        }

        // Object identity, not a GameObject.name string lookup.
        static bool Intact()
        {
            // Comparing against the setting is what makes a changed PoolSize count as broken and
            // force a rebuild.
            if (_root == null || Projectors.Length != Plugin.PoolSize.Value) return false;
            for (int i = 0; i < Projectors.Length; i++)
                if (Projectors[i] == null) return false;
            return true;
        }

        static bool Ensure()
        {
            if (Intact()) return true;

            int n = Plugin.PoolSize.Value;
            StartOfRound sr = StartOfRound.Instance;
            // Without a round or its vanilla decal there is nothing to copy, so no pool is built
            // and Place returns -1.
            if (sr == null || sr.footprintDecal == null) return false;

            // The pool is rebuilt when its size changes, because the cap is a setting
            // people will move.
            for (int i = 0; i < Projectors.Length; i++)
                if (Projectors[i] != null) Object.Destroy(Projectors[i].gameObject);
            if (_root != null) Object.Destroy(_root);
            _root = new GameObject("Footprints.Pool");
            // The root outlives scene loads, so the projectors are only destroyed here, on a
            // rebuild.
            Object.DontDestroyOnLoad(_root);

            // Fresh arrays drop every live print; nothing carries over from the old pool.
            Projectors = new DecalProjector[n];
            Born = new float[n];
            Full = new float[n];
            Gone = new float[n];
            Strength = new float[n];
            Owner = new int[n];
            Live = new bool[n];
            OnShip = new bool[n];
            Dried = new bool[n];
            Kind = new PrintKind[n];
            Shape = new PrintShape[n];
            _onSnowCover = new bool[n];

            for (int i = 0; i < n; i++)
            {
                GameObject go = Object.Instantiate(sr.footprintDecal, _root.transform);
                go.name = $"Print{i}";
                var p = go.GetComponent<DecalProjector>();
                p.enabled = false;
                p.drawDistance = Plugin.DrawDistance.Value;
                p.fadeFactor = 1;
                Projectors[i] = p;
            }

            // Taken only from the first pool built, so every material cached in _mats stays a copy
            // of the same base.
            if (_vanilla == null)
            {
                _vanilla = Projectors[0].material;
                _baseSize = Projectors[0].size;
            }

            _next = 0;
            Placed = 0;
            Recycled = 0;
            Plugin.Log.LogInfo($"pool: {n} prints from {sr.footprintDecal.name}, "
                + $"draw distance {Plugin.DrawDistance.Value} m");
            return true;
        }

        static Material Tinted(Material src, string name, Color c)
        {
            if (src == null) return null;
            // A copy, so tinting never changes the material it was made from.
            var m = new Material(src) { name = name };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            else Plugin.Log.LogWarning($"pool: {src.shader?.name} has no _BaseColor; "
                + $"{name} keeps the snow colour");
            return m;
        }

        // The material a print of a given kind and age uses, made once and shared.
        // A blood print starts in its fresh colour and later dries to its dried
        // colour; mud has its own tint. Snow uses the shape's base material as is.
        public static Material MaterialFor(PrintKind k, bool dried = false)
            => MaterialFor(k, PrintShape.Boot, dried);

        public static Material MaterialFor(PrintKind k, PrintShape shape, bool dried)
        {
            if (_vanilla == null) return null;
            // Column per kind: 0 snow, 1 mud, 2 fresh blood, 3 dried blood. dried matters only for
            // blood.
            int ki = k == PrintKind.Blood ? (dried ? 3 : 2)
                   : k == PrintKind.Mud ? 1 : 0;
            // Indexed by shape, then kind. Row 0 is the boot, which uses the
            // vanilla material itself.
            int si = (int)shape;
            Material m = _mats[si, ki];
            if (m != null) return m;

            // A generated shape is its own decal, so it needs its own material and
            // not the vanilla one with a different colour behind it.
            Material baseM = _mats[si, 0];
            // Column 0 of each row is the untinted base that every tint of that shape is copied
            // from.
            if (baseM == null)
            {
                baseM = shape == PrintShape.Boot ? _vanilla : Shapes.MakeMaterial(_vanilla, shape);
                _mats[si, 0] = baseM;
            }
            if (ki == 0) return baseM;

            Color c = k == PrintKind.Blood
                ? (dried ? Plugin.BloodDryColor.Value : Plugin.BloodColor.Value)
                : Plugin.MudColor.Value;
            m = Tinted(baseM, $"Footprints.{shape}.{(ki == 2 ? "Blood" : ki == 1 ? "Mud" : "BloodDry")}", c);
            // Only mud materials go through Wet.Apply, and only once, since the result is cached.
            if (ki == 1) Wet.Apply(m);
            _mats[si, ki] = m;
            return m;
        }

        public static int Place(Vector3 point, Vector3 normal, Vector3 heading, bool left,
                                float full, float gone, float strength, int owner)
            => Place(PrintKind.Snow, point, normal, heading, left, full, gone, strength, owner, null);

        public static int Place(PrintKind kind, Vector3 point, Vector3 normal, Vector3 heading,
                                bool left, float full, float gone, float strength, int owner,
                                Transform parent)
            => Place(kind, PrintShape.Boot, point, normal, heading, left, full, gone, strength,
                     owner, parent);

        public static int Place(PrintKind kind, PrintShape shape, Vector3 point, Vector3 normal,
                                Vector3 heading, bool left,
                                float full, float gone, float strength, int owner,
                                Transform parent)
        {
            if (!Ensure()) return -1;

            int i = _next;
            _next = (_next + 1) % Projectors.Length;
            // Counts prints cut short by the ring wrapping. With 3 slots the fourth print takes
            // slot 0 while it may still be live.
            if (Live[i]) Recycled++;

            DecalProjector p = Projectors[i];
            Transform t = p.transform;
            Transform target = parent != null ? parent : _root.transform;
            // Reparented only when the parent differs. The world position is set straight after,
            // so the local one is not kept.
            if (t.parent != target) t.SetParent(target, false);

            // Forward out of the surface, and the long axis from the heading so the
            // print points the way the person was going.
            //
            // The sideways sign is decided per print, not once: with a single sign
            // every step would be drawn the same. It is chosen from which foot the
            // print is, relative to the direction of travel.
            Vector3 f = Vector3.ProjectOnPlane(heading, normal);
            // A heading straight into the surface, or zero, leaves no direction, so world forward
            // projected onto the surface stands in.
            if (f.sqrMagnitude < 0.0001f) f = Vector3.ProjectOnPlane(Vector3.forward, normal);
            f.Normalize();
            Vector3 side = Vector3.Cross(normal, f);

            // The decal box grows with the shape's scale.
            float ps = Shapes.Scale(shape);
            // Only the face of the box scales; z, the projection depth, keeps the vanilla value.
            p.size = new Vector3(_baseSize.x * ps, _baseSize.y * ps, _baseSize.z);

            // The projector looks into the surface with travel as up. A Paw (scale 1.5) sits 0.165
            // to the side of the line.
            t.SetPositionAndRotation(
                point + normal * Lift + side * (left ? -SideStep : SideStep) * ps,
                Quaternion.LookRotation(-normal, f));

            // Left prints are mirrored: a scale of -1 with a bias of 1 maps u to 1 - u.
            p.uvScale = new Vector2(left ? -1 : 1, 1);
            p.uvBias = new Vector2(left ? 1 : 0, 0);

            // Set every placement, not just on a recycled slot, so a setting change
            // takes effect on the next print and does not wait for the ring to cycle.
            p.drawDistance = Plugin.DrawDistance.Value;

            // Every slot starts as the snow material, so a new kind, or a new tint,
            // has to be put on before the print is shown or it appears briefly in the
            // snow's colour.
            Material mat = MaterialFor(kind, shape, false);
            if (mat != null && p.material != mat) p.material = mat;

            // full and gone are ages measured from this time, not clock times.
            Born[i] = Time.time;
            Full[i] = full;
            Gone[i] = gone;
            Strength[i] = strength;
            Owner[i] = owner;
            Kind[i] = kind;
            Shape[i] = shape;
            OnShip[i] = parent != null;
            Dried[i] = false;
            _onSnowCover[i] = false;
            Live[i] = true;
            // The starting fade; Tick later multiplies the cover into it.
            p.fadeFactor = strength;
            // A print placed while hidden stays disabled until SetHidden turns it back on.
            p.enabled = !Hidden;
            Placed++;

            if (Plugin.VerboseLog.Value)
                Plugin.Log.LogInfo($"print {i} {kind} {shape} owner {owner} at {point} strength {strength:F2}"
                    + (parent != null ? " on the ship" : "")
                    + $" (full {full:F0} s, gone {gone:F0} s)");
            // The slot index, which MarkSnowCover takes; -1 when no pool could be built.
            return i;
        }

        /// <summary>
        /// slot must be an index returned by Place; -1 would throw.
        /// </summary>
        internal static void MarkSnowCover(int slot) => _onSnowCover[slot] = true;

        // The cover came off, or went away. A print already made on it keeps its
        // current strength and fades out over what is left of its life, at most two
        // seconds.
        internal static void SnowCoverChanged(bool active)
        {
            // Cover appearing changes nothing; only its going away shortens prints.
            if (active) return;
            float now = Time.time;
            for (int i = 0; i < Live.Length; i++)
            {
                if (!Live[i] || !_onSnowCover[i]) continue;
                float age = now - Born[i];
                _onSnowCover[i] = false;
                // Both the time left and the strength are taken from the old age, so they must
                // come before Born is reset. With gone 120 and age 30 the print keeps full
                // strength and fades over 2 s. Past gone it gets 0 and is retired on the next
                // tick.
                float left = Mathf.Clamp(Gone[i] - age, 0f, 2f);
                Strength[i] *= FadeAt(age, Full[i], Gone[i]);
                Born[i] = now;
                Full[i] = 0f;   // no hold before the fade
                Gone[i] = left;
            }
        }

        // Ages every live print on a shared clock, every TickSeconds. It is an array
        // read and at most a fade factor and one material swap per print.
        public static void Tick()
        {
            // Runs at most once per TickSeconds. _nextTick starts at 0, so the first call always
            // runs.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + TickSeconds;

            // Without a round there is nothing for the prints to stand on.
            if (StartOfRound.Instance == null)
            {
                if (LiveCount > 0) Clear("no StartOfRound");
                return;
            }

            float now = Time.time;
            for (int i = 0; i < Live.Length; i++)
            {
                if (!Live[i]) continue;
                DecalProjector p = Projectors[i];
                // A projector destroyed elsewhere frees its slot.
                if (p == null) { Live[i] = false; continue; }

                float age = now - Born[i];
                float cover = FadeAt(age, Full[i], Gone[i]);
                if (cover <= 0f)
                {
                    // An aged-out slot stays in the ring, disabled, and is no longer counted as
                    // recycled when reused.
                    Live[i] = false;
                    p.enabled = false;
                    continue;
                }
                p.fadeFactor = cover * Strength[i];

                // A blood print dries. Switched to the dried material once, after
                // its hold is over.
                if (Kind[i] == PrintKind.Blood && !Dried[i] && age > Full[i])
                {
                    // Drying starts at the same age as the fade, once the hold is over.
                    Dried[i] = true;
                    Material dry = MaterialFor(PrintKind.Blood, Shape[i], true);
                    if (dry != null) p.material = dry;
                }
            }
        }

        public static void SetHidden(bool hidden)
        {
            Hidden = hidden;
            for (int i = 0; i < Projectors.Length; i++)
                if (Projectors[i] != null)
                    Projectors[i].enabled = Live[i] && !hidden;
        }

        // keepShip spares the ship's own prints, for when the ship is pulled to
        // orbit with them on it.
        public static void Clear(string why, bool keepShip)
        {
            int n = 0;
            for (int i = 0; i < Projectors.Length; i++)
            {
                if (!Live[i]) continue;
                // The ship's prints keep counting as live.
                if (keepShip && OnShip[i]) continue;   // keeps its slot and its parent
                n++;
                Live[i] = false;
                if (Projectors[i] != null) Projectors[i].enabled = false;
            }
            if (n > 0) Plugin.Log.LogInfo($"pool: cleared {n} prints ({why})");
        }

        public static void Clear(string why) => Clear(why, false);
    }
}
