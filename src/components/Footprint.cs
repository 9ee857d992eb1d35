/*
 * One print on the ground: where it lies, which texture variant it shows, which foot it is, how it
 * is turned, and how much of its life is left. The static helpers find where a print can lie: the
 * ground under a foot, the height just above that ground, and whether the ground's material takes
 * prints at all.
 */
using System;
using System.Numerics;
using System.Threading;
using Footprints;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace components.Footprints
{
    public class Footprint
    {
        private static int lastId;

        /// <summary>
        /// How many blocks below the foot the ground is looked for.
        /// </summary>
        private const int GroundReach = 2;
        /// <summary>
        /// Height of a print above the top of its ground block.
        /// </summary>
        private const float SurfaceOffset = 0.01f;

        public int Id { get; } = Interlocked.Increment(ref lastId);
        public Vec3f Position { get; }
        public string Texture { get; }
        public int TextureIndex { get; }
        public bool LeftFoot { get; }
        public bool IsForPlayer { get; }
        public float SinYaw { get; }
        public float CosYaw { get; }
        public float Size { get; set; } = 1f;
        public Vector4? TextureCoords { get; set; }

        private readonly long createdMs;
        private bool expired;

        public Footprint(Vec3f pos, float yawDeg, bool isForPlayer, bool leftFoot, float intensity, string texture, bool isInRenderArea, int textureIndex)
        {
            Position = pos;
            IsForPlayer = isForPlayer;
            LeftFoot = leftFoot;
            Texture = texture;
            TextureIndex = textureIndex;
            SinYaw = MathF.Sin(yawDeg * GameMath.DEG2RAD);
            CosYaw = MathF.Cos(yawDeg * GameMath.DEG2RAD);
            createdMs = Core.cApi?.World?.ElapsedMilliseconds ?? 0;
        }

        /// <summary>
        /// 1 when the print is new, falling evenly to 0 over the players' or animals' lifespan.
        /// </summary>
        public float RemainingLifeFraction
        {
            get
            {
                int lifespan = IsForPlayer ? Core.ConfigServer.PlayerFootprintLifespan : Core.ConfigServer.AnimalFootprintLifespan;
                if (lifespan <= 0) return 0f;
                double ageSeconds = ((Core.cApi?.World?.ElapsedMilliseconds ?? createdMs) - createdMs) / 1000.0;
                return (float)Math.Clamp(1 - ageSeconds / lifespan, 0, 1);
            }
        }

        public bool IsExpired
        {
            get => expired || RemainingLifeFraction <= 0f;
            set => expired = value;
        }

        /// <summary>
        /// Moves the foot sideways by stepOffset (to the left or right of the heading) and sets it on
        /// the top of the ground under it. Returns null where there is no ground within reach, or
        /// where the print's quad would hang over a drop.
        /// </summary>
        public static Vec3f GetGroundedPos(Vec3d pos, float yaw, float stepOffset, bool left, string texture, int index)
        {
            var blockAccessor = Core.cApi?.World?.BlockAccessor;
            if (pos == null || blockAccessor == null) return null;

            // Unit vectors across and along the heading.
            float sideX = MathF.Sin(yaw + MathF.PI / 2), sideZ = MathF.Cos(yaw + MathF.PI / 2);
            float forwardX = MathF.Sin(yaw), forwardZ = MathF.Cos(yaw);

            float side = left ? stepOffset : -stepOffset;
            double x = pos.X + side * sideX;
            double z = pos.Z + side * sideZ;

            BlockPos ground = FindGround(blockAccessor, x, pos.Y, z);
            if (ground == null) return null;

            // Every corner of the quad, turned with the heading, must rest on ground of the same
            // height.
            var (halfW, halfL) = FootprintRenderer.GetDecalHalfSize(texture, index);
            for (int cornerW = -1; cornerW <= 1; cornerW += 2)
            {
                for (int cornerL = -1; cornerL <= 1; cornerL += 2)
                {
                    double cx = x + cornerW * halfW * sideX + cornerL * halfL * forwardX;
                    double cz = z + cornerW * halfW * sideZ + cornerL * halfL * forwardZ;
                    var under = new BlockPos((int)Math.Floor(cx), ground.Y, (int)Math.Floor(cz));
                    if (!IsSolidTop(blockAccessor.GetBlock(under))) return null;
                }
            }

            return new Vec3f((float)x, ground.Y + 1, (float)z);
        }

        /// <summary>
        /// Returns the position to draw a print at, just above the surface under pos, or null where
        /// there is no ground or the ground takes no prints.
        /// </summary>
        public static Vec3f ProcessPos(Vec3f pos, Entity entity)
        {
            var blockAccessor = entity?.World?.BlockAccessor;
            if (pos == null || blockAccessor == null) return null;

            BlockPos ground = FindGround(blockAccessor, pos.X, pos.Y, pos.Z);
            if (ground == null || ShouldSpawnFootprint(ground, false) == null) return null;

            pos.Y = ground.Y + 1 + SurfaceOffset;
            return pos;
        }

        /// <summary>
        /// Returns the block at pos while it is a surface whose material takes prints, else null.
        /// With checkAbove, the block on top of it must not be solid either.
        /// </summary>
        public static Block ShouldSpawnFootprint(BlockPos pos, bool checkAbove)
        {
            var blockAccessor = Core.cApi?.World?.BlockAccessor;
            if (pos == null || blockAccessor == null) return null;

            Block block = blockAccessor.GetBlock(pos);
            if (!IsSolidTop(block)) return null;

            string material = block.BlockMaterial.ToString();
            if (Core.ConfigServer.SurfaceMaterials?.Exists(m => m.Equals(material, StringComparison.OrdinalIgnoreCase)) != true) return null;

            if (checkAbove && IsSolidTop(blockAccessor.GetBlock(pos.UpCopy()))) return null;

            return block;
        }

        /// <summary>
        /// The first block with a solid top, from the block at the given height down to GroundReach
        /// blocks below it.
        /// </summary>
        private static BlockPos FindGround(IBlockAccessor blockAccessor, double x, double y, double z)
        {
            var pos = new BlockPos((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z));
            for (int i = 0; i <= GroundReach; i++, pos.Y--)
            {
                if (IsSolidTop(blockAccessor.GetBlock(pos))) return pos;
            }
            return null;
        }

        private static bool IsSolidTop(Block block) => block != null && block.SideSolid[BlockFacing.indexUP];
    }
}
