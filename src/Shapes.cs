using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Footprints
{
    // Generated print shapes: a paw, a clawed track and a giant's foot.
    //
    // Each shape is drawn as two prints on one texture, at the two spots the
    // vanilla boot texture uses, the same treatment the vanilla boot gets by hand.
    public static class Shapes
    {
        const int W = 256, H = 512;

        // Texels per unit of shape space across the print.
        const float Unit = 30f;

        /// <summary>
        /// Copy centres as fractions of the texture: about texel (177, 358) here and (69, 138)
        /// below.
        /// </summary>
        static readonly Vector2 UpperRight = new Vector2(0.69f, 0.70f);
        static readonly Vector2 LowerLeft = new Vector2(0.27f, 0.27f);

        // How large each shape is drawn against the boot.
        public static float Scale(PrintShape s) => s switch
        {
            PrintShape.Claw => 0.9f,
            PrintShape.Paw => 1.5f,
            PrintShape.Giant => 1.9f,
            _ => 1f,
        };

        // Each shape gets its own material rather than the vanilla one, because the
        // albedo is what the print is made of: a shared material would carry the
        // vanilla foot's texture and draw a boot whatever the shape says.
        public static Material MakeMaterial(Material vanilla, PrintShape shape)
        {
            var m = new Material(vanilla) { name = "Footprints." + shape };
            // Stretch reads the vanilla decal size, which is known here because MaterialFor only
            // runs once _vanilla, and the size with it, is set.
            Make(shape, out Texture2D a, out Texture2D n, Stretch(Pool.BaseSize));
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", a);
            else Plugin.Log.LogWarning(
                $"shapes: {vanilla.shader?.name} has no _BaseColorMap; {shape} prints look like boots");
            // No normal map property is not worth a warning; the print just has no relief.
            if (m.HasProperty("_NormalMap")) m.SetTexture("_NormalMap", n);
            return m;
        }

        // How the decal's box stretches a texel: the box is not square, so the
        // shape is drawn with the same ratio to keep its proportions. Falls back to
        // a fixed ratio when the size is not known.
        public static float Stretch(Vector3 decalSize)
            => decalSize.x > 0 && decalSize.y > 0
                ? decalSize.x / W / (decalSize.y / H)
                : 1.294f;

        // One shape made once, shared by every print of it: an albedo whose alpha
        // is the depth, and a normal map from the slope of that depth.
        public static void Make(PrintShape shape, out Texture2D albedo, out Texture2D normal,
            float stretch = 1.294f)
        {
            float uy = Unit * stretch;
            var d = new float[W * H];

            // Where the two copies meet, the deeper one wins.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float v = 0;
                    foreach (Vector2 at in new[] { UpperRight, LowerLeft })
                    {
                        // Texel offset from a copy's centre, in shape units: 30 texels across, uy
                        // along.
                        var q = new Vector2((x + 0.5f - at.x * W) / Unit,
                                            (y + 0.5f - at.y * H) / uy);
                        // Every shape below stays inside ±1.6 across and ±3 along. A part reaching
                        // past that would be cut off square.
                        if (Mathf.Abs(q.x) > 1.6f || Mathf.Abs(q.y) > 3f) continue;
                        v = Mathf.Max(v, Depth(shape, q));
                    }

                    // A gentle waviness, so the print looks pressed rather than stamped.
                    float smudge = Mathf.Sin(x * 0.11f + Mathf.Sin(y * 0.05f) * 2.5f)
                                 * Mathf.Sin(y * 0.09f + Mathf.Sin(x * 0.06f) * 2.5f);
                    // The smudge lies in -1..1, so depth is scaled between 0.72 and 1.
                    d[y * W + x] = v * (0.86f + 0.14f * smudge);
                }

            // The albedo is sRGB and the normal map linear. Clamp stops a print edge from wrapping
            // onto the opposite side.
            albedo = new Texture2D(W, H, TextureFormat.RGBA32, true, false)
                { name = "Footprints." + shape, wrapMode = TextureWrapMode.Clamp };
            normal = new Texture2D(W, H, TextureFormat.RGBA32, true, true)
                { name = "Footprints." + shape + "Normal", wrapMode = TextureWrapMode.Clamp };

            var ab = new Color32[W * H];
            var nm = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float v = d[y * W + x];
                    // A fixed pale colour; alpha carries the depth, which is full from about 0.87.
                    ab[y * W + x] = new Color32(214, 226, 240,
                        (byte)(Mathf.Clamp01(v * 1.15f) * 255));

                    // Tangent-space normal from the slope of the depth, taken across
                    // the two neighbours.
                    float dx = d[y * W + Mathf.Min(x + 1, W - 1)] - d[y * W + Mathf.Max(x - 1, 0)];
                    float dy = d[Mathf.Min(y + 1, H - 1) * W + x] - d[Mathf.Max(y - 1, 0) * W + x];
                    // The 6 steepens the slopes. A flat texel encodes as (127, 127, 255).
                    Vector3 n = new Vector3(dx * 6f, dy * 6f, 1f).normalized;
                    nm[y * W + x] = new Color32(
                        (byte)((n.x * 0.5f + 0.5f) * 255),
                        (byte)((n.y * 0.5f + 0.5f) * 255),
                        (byte)((n.z * 0.5f + 0.5f) * 255),
                        255);
                }
            albedo.SetPixels32(ab);
            // Mipmaps are rebuilt and the CPU copy is released, so these textures cannot be
            // written again.
            albedo.Apply(true, true);
            normal.SetPixels32(nm);
            normal.Apply(true, true);
        }

        // Depth into the ground at a point in shape space, 0 outside the shape and
        // 1 inside it. Boots are not generated, so they have none.
        static float Depth(PrintShape s, Vector2 p) => s switch
        {
            PrintShape.Paw => PawPad(p),
            PrintShape.Giant => Giant(p),
            PrintShape.Claw => Claw(p),
            _ => 0,
        };

        // A fat pad, four toes above it, and a claw mark beyond each toe.
        static float PawPad(Vector2 p)
        {
            float d = Blob(p, new Vector2(0f, -0.45f), new Vector2(0.62f, 0.48f));
            d = Mathf.Max(d, Blob(p, new Vector2(-0.7f, 0.3f), new Vector2(0.22f, 0.27f)));
            d = Mathf.Max(d, Blob(p, new Vector2(-0.25f, 0.7f), new Vector2(0.23f, 0.29f)));
            d = Mathf.Max(d, Blob(p, new Vector2(0.25f, 0.7f), new Vector2(0.23f, 0.29f)));
            d = Mathf.Max(d, Blob(p, new Vector2(0.7f, 0.3f), new Vector2(0.22f, 0.27f)));
            // Claw marks are pressed to 0.7 of the pad depth.
            d = Mathf.Max(d, 0.7f * Stick(p, new Vector2(-0.78f, 0.55f), new Vector2(-0.86f, 0.78f), 0.07f));
            d = Mathf.Max(d, 0.7f * Stick(p, new Vector2(-0.27f, 1.0f), new Vector2(-0.29f, 1.22f), 0.07f));
            d = Mathf.Max(d, 0.7f * Stick(p, new Vector2(0.27f, 1.0f), new Vector2(0.29f, 1.22f), 0.07f));
            d = Mathf.Max(d, 0.7f * Stick(p, new Vector2(0.78f, 0.55f), new Vector2(0.86f, 0.78f), 0.07f));
            return d;
        }

        // A great long foot: heel, sole and ball, with five toes fanning across
        // its front.
        static float Giant(Vector2 p)
        {
            Vector2 ankle = new Vector2(0.05f, -1.75f);
            float d = Blob(p, ankle, new Vector2(0.62f, 0.72f));
            d = Mathf.Max(d, Blob(p, new Vector2(0.30f, -0.55f), new Vector2(0.50f, 0.95f)));
            d = Mathf.Max(d, Blob(p, new Vector2(-0.15f, -0.90f), new Vector2(0.42f, 0.60f)));
            d = Mathf.Max(d, Blob(p, new Vector2(0.0f, 0.85f), new Vector2(0.88f, 0.62f)));
            d = Mathf.Max(d, Blob(p, new Vector2(-0.55f, 1.95f), new Vector2(0.30f, 0.36f)));
            d = Mathf.Max(d, Blob(p, new Vector2(-0.05f, 2.05f), new Vector2(0.20f, 0.24f)));
            d = Mathf.Max(d, Blob(p, new Vector2(0.32f, 1.92f), new Vector2(0.18f, 0.22f)));
            d = Mathf.Max(d, Blob(p, new Vector2(0.62f, 1.70f), new Vector2(0.16f, 0.20f)));
            d = Mathf.Max(d, Blob(p, new Vector2(0.85f, 1.42f), new Vector2(0.14f, 0.18f)));
            return d;
        }

        // A small heel with three jointed toes ahead of it and one behind.
        static float Claw(Vector2 p)
        {
            Vector2 heel = new Vector2(0f, -0.35f);
            float d = Blob(p, heel, new Vector2(0.38f, 0.36f));
            d = Mathf.Max(d, Toe(p, heel, new Vector2(-0.45f, 0.55f), new Vector2(-0.85f, 1.4f), 0.2f));
            d = Mathf.Max(d, Toe(p, heel, new Vector2(0f, 0.75f), new Vector2(0f, 1.8f), 0.21f));
            d = Mathf.Max(d, Toe(p, heel, new Vector2(0.45f, 0.55f), new Vector2(0.85f, 1.4f), 0.2f));
            d = Mathf.Max(d, Toe(p, heel, new Vector2(0f, -0.85f), new Vector2(0f, -1.35f), 0.18f));
            return d;
        }

        // An ellipse centred at c with radii r.
        static float Blob(Vector2 p, Vector2 c, Vector2 r)
            => Edge(new Vector2((p.x - c.x) / r.x, (p.y - c.y) / r.y).magnitude);

        // A rounded line from a to b, r wide.
        static float Stick(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            Vector2 ab = b - a;
            // t is clamped to the segment. The floor keeps a zero-length stick, where a equals b,
            // from dividing by zero.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
            return Edge((p - (a + ab * t)).magnitude / r);
        }

        // Two segments, the outer one thinner and a little shallower.
        static float Toe(Vector2 p, Vector2 root, Vector2 mid, Vector2 tip, float r)
            => Mathf.Max(Stick(p, root, mid, r), 0.9f * Stick(p, mid, tip, r * 0.6f));

        // 1 inside three quarters of the radius, ramping to 0 at its rim.
        static float Edge(float d)
        {
            // For example, 0.875 of the radius gives 0.5.
            if (d >= 1f) return 0f;
            if (d <= 0.75f) return 1f;
            return 1f - (d - 0.75f) / 0.25f;
        }
    }
}
