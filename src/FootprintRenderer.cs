/*
 * Keeps every live footprint in an id-keyed map and a static per-block index, and draws each one
 * as a textured quad through an in-memory shader at the AfterOIT stage. AddFootprint checks and
 * places a mark and fills both collections. RemoveFootprint and RemoveAllAtPos work on the block
 * index, and IsTooClose reads that index to enforce spacing. Each frame, OnRenderFrame groups the
 * marks within render distance by texture, binds each texture once and renders one mesh per
 * footprint, setting uniforms for position, yaw, size, UVs and fading alpha. Shaders and texture
 * atlases reload through client events until Dispose detaches them.
 */
using Footprints.src.managers.rendering;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using components.Footprints;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Footprints;

public class FootprintRenderer : IRenderer, IDisposable
{
    /// <summary>
    /// Spatial index keyed by the floored block coordinates of each mark; every read and write of
    /// an inner list locks that list because the lists are shared through this static map.
    /// </summary>
    public static ConcurrentDictionary<BlockPos, List<Footprint>> footprintsByBlock = new();

    public double RenderOrder => 0.5;
    public int RenderRange => 80;

    /// <summary>
    /// Per-texture world time, in seconds, of the last missing-texture error, used to limit that
    /// log to once every 600 seconds.
    /// </summary>
    private readonly Dictionary<string, double> lastWarningTime = new();
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// Every live footprint keyed by its Id; AddFootprint compares its Count against MaxFootprints.
    /// </summary>
    public ConcurrentDictionary<int, Footprint> footprints = [];
    /// <summary>
    /// Uploaded once in Init and deleted in Dispose; GetMeshRef picks one of them per footprint.
    /// </summary>
    private MeshRef? quadRef_small, quadRef_small_rect, quadRef_medium, quadRef_large;
    private IShaderProgram? shader;

    // Reused each frame by OnRenderFrame: bucket visible footprints by texture id so we
    // bind & RenderMesh once per texture instead of once per footprint. Inner Lists persist
    // and get Clear()'d at the start of each frame to avoid GC churn.
    private readonly Dictionary<string, List<Footprint>> _visibleByTexture = [];
    /// <summary>
    /// Fade multiplier in 0..1 shared by all marks when sneaking is required; it carries over
    /// between frames so the fade ramps instead of snapping.
    /// </summary>
    private float sneakFadeAlpha = 0f;
    private EnumRenderStage _RenderStage = EnumRenderStage.AfterOIT;
    public FootprintRenderer(ICoreClientAPI capi)
    {
        this.capi = capi;
        Init();
    }

    private void Init()
    {
        // All four quads share the same offset and differ only in width and height; the vertex
        // shader scales them again by footprint size.
        var meshData_small = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0, 0.14f, 0.14f);
        var meshData_small_rect = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0, 0.10f, 0.20f);
        var meshData_medium = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0, 0.20f, 0.20f);
        var meshData_large = QuadMeshUtil.GetCustomQuadModelData(-0.25f, -0.25f, 0, 0.33f, 0.33f);

        // Vertex colors are dropped, so color comes only from the texture and the alphaMul uniform
        // in the fragment shader.
        meshData_small.Rgba = null;
        meshData_small_rect.Rgba = null;
        meshData_medium.Rgba = null;
        meshData_large.Rgba = null;

        quadRef_small = capi.Render.UploadMesh(meshData_small);
        quadRef_small_rect = capi.Render.UploadMesh(meshData_small_rect);
        quadRef_medium = capi.Render.UploadMesh(meshData_medium);
        quadRef_large = capi.Render.UploadMesh(meshData_large);

        LoadShader();

        // These subscriptions keep the shader and atlas current after the client reloads them;
        // Dispose removes the same handlers.
        capi.Event.ReloadShader += LoadShader;
        capi.Event.ReloadTextures += OnReloadTextures;
        capi.Event.RegisterRenderer(this, _RenderStage, null);
    }

    private void OnReloadTextures()
    {
        TexturesManager.LoadAtlas(capi);
    }

    /// <summary>
    /// Returns the processed position that was used, or null when the mark is rejected: empty
    /// texture, footprint cap reached, no world or player, no position from ProcessPos, or another
    /// mark within MinimalDistance.
    /// </summary>
    public Vec3f AddFootprint(Entity entity, Vec3f pos, float yawDeg, bool isForPlayer,
                               bool leftFoot, float intensity, string texture, int textureIndex, float sizeMultiplier)
    {
        if (string.IsNullOrEmpty(texture)) return null!;

        if (footprints.Count >= Core.ConfigClient.MaxFootprints) return null!;

        if (capi?.World is null || capi?.World.Player is null || pos is null) return null!;

        // ProcessPos receives a clone, so the caller's vector is left unchanged.
        pos = Footprint.ProcessPos(pos.Clone(), entity);

        if (pos is null) return null!;

        if (Core.ConfigClient.MinimalDistance > 0f && IsTooClose(pos, Core.ConfigClient.MinimalDistance))
            return null!;

        // Uses the full 3D squared distance to the local player to decide whether the mark starts
        // inside the render area; for example, RenderDistance 20 gives a threshold of 400.
        double distSq = capi.World.Player.Entity.Pos.XYZ.SquareDistanceTo(pos.X, pos.Y, pos.Z);
        double renderDistSq = Core.ConfigClient.RenderDistance * Core.ConfigClient.RenderDistance;
        bool isInRenderArea = distSq <= renderDistSq;

        var fp = new Footprint(pos, yawDeg, isForPlayer, leftFoot, intensity, texture, isInRenderArea, textureIndex);
        footprints[fp.Id] = fp;

        // Players size their marks from the entitySize watched attribute (default 1); other
        // entities use SizeGrowthFactor, or 0.75 when that is zero or negative.
        if (entity is EntityPlayer)
        {
            fp.Size = entity.WatchedAttributes.GetFloat("entitySize", 1);
        }
        else
        {
            float sizeGrowthFactor = entity.Properties.Client.SizeGrowthFactor;
            fp.Size = sizeGrowthFactor > 0 ? sizeGrowthFactor : 0.75f;
        }

        // For example, size 0.75 with multiplier 2 gives 1.5; the result is kept between 0.1 and
        // 10.
        fp.Size = Math.Clamp(fp.Size * sizeMultiplier, 0.1f, 10f);

        // Math.Floor before the cast puts negative coordinates in the right block: X -0.3 goes to
        // block -1, where a plain cast would give 0.
        var newBlockPos = new BlockPos((int)Math.Floor(fp.Position.X), (int)Math.Floor(fp.Position.Y), (int)Math.Floor(fp.Position.Z));

        // Creates a one-element list for a new block, and otherwise appends under the list lock so
        // IsTooClose and RemoveFootprint never see the list while it is changing.
        footprintsByBlock.AddOrUpdate(newBlockPos,
            _ => [fp],
            (_, list) => { lock (list) { list.Add(fp); } return list; });

        return pos;
    }

    /// <summary>
    /// Rebuilds the block key the same way AddFootprint does, so the footprint's Position must
    /// still be the one it was indexed under.
    /// </summary>
    public static void RemoveFootprint(Footprint fp)
    {
        var blockPos = new BlockPos((int)Math.Floor(fp.Position.X), (int)Math.Floor(fp.Position.Y), (int)Math.Floor(fp.Position.Z));

        if (footprintsByBlock.TryGetValue(blockPos, out var list))
        {
            lock (list)
            {
                list.Remove(fp);
                // Removing the emptied list stops the index from filling up with blocks that have
                // no marks.
                if (list.Count == 0) footprintsByBlock.TryRemove(blockPos, out _);
            }
        }
    }

    /// <summary>
    /// Drops the whole block entry, so every mark indexed there stops counting for IsTooClose at
    /// once.
    /// </summary>
    public static void RemoveAllAtPos(BlockPos blockPos)
    {
        footprintsByBlock.TryRemove(blockPos, out _);
    }

    /// <summary>
    /// Scans the 3x3 blocks around the new mark at its block Y and returns true when an indexed
    /// mark within 0.5 in height is closer than minDistance on both X and Z, which is a square
    /// test. For example, with minDistance 0.3, an existing mark at (1.2, 64, 1.2) and a new one at
    /// (1.4, 64.1, 1.45): dx 0.2 and dz 0.25 are both under 0.3, so the new mark is too close.
    /// </summary>
    private bool IsTooClose(Vec3f newPos, float minDistance)
    {
        int blocPosX = (int)Math.Floor(newPos.X);
        int blocPosY = (int)Math.Floor(newPos.Y);
        int blocPosZ = (int)Math.Floor(newPos.Z);

        // Checking neighbouring blocks catches marks just across a block edge; this covers every
        // case only while minDistance is at most one block.
        for (int x = -1; x <= 1; x++)
        {
            for (int z = -1; z <= 1; z++)
            {
                var neighbor = new BlockPos(blocPosX + x, blocPosY, blocPosZ + z);
                if (footprintsByBlock.TryGetValue(neighbor, out var list))
                {
                    lock (list)
                    {
                        for (int i = 0; i < list.Count; i++)
                        {
                            var fp = list[i];
                            // if belongs to a different floor/block, skip it
                            if (Math.Abs(fp.Position.Y - newPos.Y) > 0.5f) continue;

                            float dx = Math.Abs(fp.Position.X - newPos.X);
                            if (dx < minDistance)
                            {
                                float dz = Math.Abs(fp.Position.Z - newPos.Z);
                                if (dz < minDistance) return true;
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (capi.World?.Player?.Entity is not EntityPlayer localPlayer) return; // Local player not spawned.

        if (footprints.IsEmpty || !Core.ConfigClient.FootprintEffect) return;

        // With RequireSneaking, the fade moves by deltaTime divided by the configured speed each
        // frame and stays within 0..1. For example, SneakFadeInSpeed 0.5 with 0.05 s frames adds
        // 0.1 per frame and reaches full opacity in 10 frames. Without RequireSneaking, the fade
        // is always full.
        if (Core.ConfigClient.RequireSneaking)
        {
            if (capi.World.Player.Entity.Controls.Sneak)
                sneakFadeAlpha = Math.Min(1f, sneakFadeAlpha + deltaTime / Core.ConfigClient.SneakFadeInSpeed);
            else
                sneakFadeAlpha = Math.Max(0f, sneakFadeAlpha - deltaTime / Core.ConfigClient.SneakFadeOutSpeed);
        }
        else sneakFadeAlpha = 1f;

        // When fully faded out, nothing is drawn and no GL state is changed.
        if (sneakFadeAlpha <= 0f) return;

        bool isLowRes = Core.ConfigClient.LowResolution;

        // Projection, camera and fog uniforms are set once per frame; only the per-footprint
        // values change inside the loop below.
        shader!.Use();
        shader.UniformMatrix("projectionMatrix", capi.Render.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", capi.Render.CameraMatrixOriginf);
        shader.Uniform("rgbaFogIn", capi.Render.FogColor);
        shader.Uniform("fogDensityIn", capi.Render.FogDensity);
        shader.Uniform("flatFogDensity", capi.Ambient.BlendedFlatFogDensity);
        shader.Uniform("fogMinIn", capi.Render.FogMin);
        shader.Uniform("flatFogStart", capi.Ambient.BlendedFlatFogYPosForShader);

        // Blending stays on for the whole pass so alphaMul and the fog alpha take effect, and is
        // switched off again after shader.Stop.
        capi.Render.GlToggleBlend(true);
        Vec3d camPos = capi.World.Player.Entity.CameraPos;

        double renderDist = Core.ConfigClient.RenderDistance;
        // The visibility test uses horizontal distance only and is squared to avoid a square root
        // per mark.
        float renderDistSq = (float)(renderDist * renderDist);

        // Single bucketing pass: per-texture draw lists of footprints within render distance.
        foreach (var list in _visibleByTexture.Values) list.Clear();
        // Enumerating the concurrent map stays valid while other threads add marks; those marks
        // may or may not appear this frame.
        foreach (var kv in footprints)
        {
            var fp = kv.Value;
            if (string.IsNullOrEmpty(fp.Texture)) continue;

            float dx = (float)(fp.Position.X - camPos.X);
            float dz = (float)(fp.Position.Z - camPos.Z);
            if (dx * dx + dz * dz > renderDistSq) continue;

            // A bucket is created the first time a texture id is seen and then kept, so later
            // frames only clear and refill it.
            if (!_visibleByTexture.TryGetValue(fp.Texture, out var bucket))
            {
                bucket = [];
                _visibleByTexture[fp.Texture] = bucket;
            }
            bucket.Add(fp);
        }

        int rendered = 0;
        bool hitCap = false;
        // MaxVisibleFootprints caps draws across all textures together; once it is reached, hitCap
        // ends both loops.
        foreach (var (texId, visibleList) in _visibleByTexture)
        {
            if (hitCap) break;
            if (visibleList.Count == 0) continue;

            int texture = TexturesManager.GetTexture(isLowRes, texId);
            // A missing texture skips its whole bucket, and the error is logged at most once per
            // 600 seconds of world time for each texture id.
            if (texture == -1)
            {
                double time = capi.World.ElapsedMilliseconds / 1000.0;
                if (!lastWarningTime.TryGetValue(texId, out double lastTime) || time - lastTime > 600.0) // 600.0 seconds
                {
                    capi.Logger.Error($"[FootprintRenderer] Texture for [{texId}] not found, skipping.");
                    lastWarningTime[texId] = time;
                }
                continue;
            }

            // One bind serves every footprint in this bucket, which is why the marks are grouped
            // by texture.
            capi.Render.BindTexture2d(texture);

            foreach (var fp in visibleList)
            {
                if (rendered >= Core.ConfigClient.MaxVisibleFootprints)
                {
                    hitCap = true;
                    break;
                }
                rendered++;

                // UVs are resolved on the first draw and cached on the footprint, so lookup and
                // normalization run once per mark; if the coordinates or image size are missing,
                // the mark is skipped and tried again next frame.
                if (fp.TextureCoords is null)
                {
                    var coords = UVCoordStorage.GetCoords(fp, isLowRes);
                    if (coords is null) continue;

                    var texDim = UVCoordStorage.GetImageDimension(isLowRes, fp.Texture);
                    if (texDim is null) continue;

                    fp.TextureCoords = UVCoordStorage.NormalizeUV(coords.Value, texDim.Value.X, texDim.Value.Y);
                }

                if (fp.TextureCoords is not Vector4 uv) continue;

                // Left feet swap the U ends of the rectangle, which mirrors the texture
                // horizontally; the shader then interpolates between uvMin and uvMax using the
                // quad's own UVs.
                Vec2f uvStart = fp.LeftFoot ? new(uv.Z, uv.Y) : new(uv.X, uv.Y);
                Vec2f uvEnd = fp.LeftFoot ? new(uv.X, uv.W) : new(uv.Z, uv.W);

                // Position is sent relative to the camera to match CameraMatrixOriginf, and the
                // fragment shader uses its length as fog depth; the absolute Y is sent separately
                // for flat fog.
                shader.Uniform("worldPos", new Vec3f((float)(fp.Position.X - camPos.X), (float)(fp.Position.Y - camPos.Y), (float)(fp.Position.Z - camPos.Z)));
                shader.Uniform("worldPosY", fp.Position.Y);
                shader.Uniform("sinYaw", fp.SinYaw);
                shader.Uniform("cosYaw", fp.CosYaw);
                shader.Uniform("sizeScale", fp.Size);
                // Opacity is the footprint's remaining life times the sneak fade times the
                // configured opacity, for example 0.5 * 1 * 0.8 = 0.4.
                shader.Uniform("alphaMul", fp.RemainingLifeFraction * sneakFadeAlpha * Core.ConfigClient.FootprintOpacity);
                shader.Uniform("uvMin", uvStart);
                shader.Uniform("uvMax", uvEnd);

                capi.Render.RenderMesh(GetMeshRef(fp));
            }
        }

        shader.Stop();
        capi.Render.GlToggleBlend(false);
    }

    /// <summary>
    /// Counts every mark bucketed in the last frame, including marks past the MaxVisibleFootprints
    /// cap or skipped for a missing texture, so the count can exceed the number actually drawn.
    /// </summary>
    public int GetVisibleFootprintCount()
    {
        // Sum of the bucket sizes from the most recent OnRenderFrame
        // (footprints within render distance, grouped by texture).
        int count = 0;
        foreach (var bucket in _visibleByTexture.Values) count += bucket.Count;
        return count;
    }

    /// <summary>
    /// Size type 1 uses the narrow 0.10 x 0.20 quad when the variant's UVs are elongated and the
    /// 0.14 square otherwise; unknown types fall back to medium.
    /// </summary>
    public MeshRef GetMeshRef(Footprint fp)
    {
        var sizeType = UVCoordStorage.GetSizeTypeFromTexture(fp.Texture);

        return sizeType switch
        {
            1 /* sizeType Small */ => IsRectVariant(fp.Texture, fp.TextureIndex) ? quadRef_small_rect! : quadRef_small!,
            2 /* sizeType Medium*/ => quadRef_medium!,
            3 /* sizeType Large */ => quadRef_large!,
            _ => quadRef_medium!
        };
    }

    // Half-width / half-depth of the decal quad for a (texture, variantIndex). Reuses
    // IsRectVariant() for the same aspect-ratio check the renderer uses, so the two stay in sync.
    // Returns 0.10 for unknown/medium textures.
    public static (double halfW, double halfL) GetDecalHalfSize(string tex, int texIndex)
    {
        // Each value is half of the matching quad dimension from Init; for example, the small rect
        // quad of 0.10 x 0.20 gives (0.05, 0.10).
        var sizeType = UVCoordStorage.GetSizeTypeFromTexture(tex);
        return sizeType switch
        {
            1 /* sizeType Small */ => IsRectVariant(tex, texIndex) ? (0.05, 0.10) : (0.07, 0.07),
            2 /* sizeType Medium*/ => (0.10, 0.10),
            3 /* sizeType Large */ => (0.165, 0.165),
            _ => (0.10, 0.10),
        };
    }

    // Aspect-ratio-derived rect detection from the raw UV size of the variant.
    private static bool IsRectVariant(string textureId, int variantIndex)
    {
        // Reads the variant's raw UV width and height for the current resolution setting; a
        // missing or non-positive size counts as square.
        var raw = UVCoordStorage.GetRawUV(textureId, variantIndex, Core.ConfigClient.LowResolution);
        if (raw is null) return false;
        float w = raw.Value.Z, h = raw.Value.W;
        if (w <= 0f || h <= 0f) return false;
        // A variant is rectangular when it is at least 1.25 times as tall as wide or at most 0.8
        // times: 10 x 20 gives 2.0 and qualifies, while 10 x 11 gives 1.1 and does not.
        float ratio = h / w;
        return ratio >= 1.25f || ratio <= 0.8f;
    }

    public void Dispose()
    {
        // The static block index would outlive this renderer, so it is emptied first; nothing else
        // is released here while the client is shutting down.
        footprintsByBlock.Clear();
        if (capi.IsShuttingDown) return;

        capi.Event.ReloadShader -= LoadShader;
        capi.Event.ReloadTextures -= OnReloadTextures;

        // GL resources are freed by a task queued to the main thread, where the render context
        // lives, while the maps are cleared right away.
        capi.Event.EnqueueMainThreadTask(() =>
        {
            capi.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);

            shader?.Dispose();

            capi.Render.DeleteMesh(quadRef_small);
            capi.Render.DeleteMesh(quadRef_small_rect);
            capi.Render.DeleteMesh(quadRef_medium);
            capi.Render.DeleteMesh(quadRef_large);
        }, "FootprintRendererCleanup");

        footprints.Clear();
        lastWarningTime.Clear();
    }

    /// <summary>
    /// Replaces any existing program, registers the new one as footprintshader and compiles it;
    /// returning true lets this method serve as the ReloadShader handler.
    /// </summary>
    private bool LoadShader()
    {
        shader?.Dispose();
        shader = capi.Shader.NewShaderProgram();
        shader.VertexShader = capi.Shader.NewShader(EnumShaderType.VertexShader);
        shader.FragmentShader = capi.Shader.NewShader(EnumShaderType.FragmentShader);
        shader.VertexShader.Code = VertexShaderCode();
        shader.FragmentShader.Code = FragmentShaderCode();
        capi.Shader.RegisterMemoryShaderProgram("footprintshader", shader);
        shader.Compile();

        return true;
    }

    /// <summary>
    /// Each quad vertex is scaled by sizeScale, laid flat from the XY plane onto XZ by rotX, turned
    /// around Y by the yaw, and then offset by the camera-relative worldPos.
    /// </summary>
    private string VertexShaderCode()
    {
        return @"
            #version 330 core
            in vec3 vertex;
            in vec2 uvIn;

            uniform mat4 projectionMatrix;
            uniform mat4 modelViewMatrix;
            uniform vec3 worldPos;

            uniform float sinYaw;
            uniform float cosYaw;
            uniform float sizeScale;
            uniform vec2 uvMin;
            uniform vec2 uvMax;

            out vec2 uv;

            void main() {
                mat3 rotY = mat3(
                    cosYaw, 0.0, -sinYaw,
                    0.0,    1.0,  0.0,
                    sinYaw, 0.0,  cosYaw
                );

                mat3 rotX = mat3(
                    1.0, 0.0, 0.0,
                    0.0, 0.0, -1.0,
                    0.0, 1.0, 0.0
                );

                vec3 v = rotY * (rotX * (vertex*  sizeScale));
                v += worldPos;

                gl_Position = projectionMatrix * modelViewMatrix * vec4(v, 1.0);
                uv = mix(uvMin, uvMax, uvIn);
            }
            ";
    }

    /// <summary>
    /// Texels with alpha under 0.05 are discarded, and the rest are mixed toward the fog color and
    /// faded by fog. Fog grows with camera distance (capped at 250) and with height relative to the
    /// flat-fog start, and is eased off within 8 blocks of the camera; for example, a depth of 4
    /// removes up to 0.5.
    /// </summary>
    private string FragmentShaderCode()
    {
        return @"
                #version 330 core
                in vec2 uv;
                out vec4 outColor;

                uniform sampler2D tex;
                uniform float alphaMul;

                uniform vec3  worldPos;
                uniform float worldPosY;
                uniform vec4  rgbaFogIn;
                uniform float fogMinIn;
                uniform float fogDensityIn;
                uniform float flatFogDensity;
                uniform float flatFogStart;

                float getFogLevel(float fogMin, float fogDensity, float flatFogDens) {
                    float depth = length(worldPos.xyz);
                    float clampedDepth = min(250.0, depth);

                    float distanceFog = 1.0 - 1.0 / exp(clampedDepth * fogDensity);
                    float heightDiff = worldPosY - flatFogStart;
                    float flatFog = 1.0 - 1.0 / exp(heightDiff * flatFogDens);

                    float val = max(flatFog, distanceFog);
                    float nearnessToPlayer = clamp((8.0 - depth) / 8.0, 0.0, 0.9);

                    val = max(min(0.04, val), val - nearnessToPlayer);
                    val += fogMin;
                    return clamp(val, 0.0, 1.0);
                }

                void main() {
                    vec4 texColor = texture(tex, uv);
                    if (texColor.a < 0.05) discard;

                    vec4 color = vec4(texColor.rgb, texColor.a * alphaMul);

                    float fogAmount = getFogLevel(fogMinIn, fogDensityIn, flatFogDensity);
                    float alpha = color.a * (1.0 - fogAmount);

                    outColor = vec4(mix(color.rgb, rgbaFogIn.rgb, fogAmount), clamp(alpha, 0.0, 1.0));
                }
            ";
    }


}
