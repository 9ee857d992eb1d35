// Stand-in for the game's Vintagestory.API.MathTools (the game is not on this machine): only the
// members the mod calls, written from its callers.
using System;

namespace Vintagestory.API.MathTools
{
    public static class GameMath
    {
        public const float RAD2DEG = 180f / MathF.PI;
        public const float DEG2RAD = MathF.PI / 180f;

        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Lerp(float from, float to, float t) => from + (to - from) * t;
    }

    /// <summary>
    /// Only the face index constants exist here, unlike the game's BlockFacing, which is a class
    /// with face instances such as BlockFacing.NORTH. The index values match the game's order, from
    /// north through west, then up and down.
    /// </summary>
    public static class BlockFacing
    {
        public const int indexNORTH = 0, indexEAST = 1, indexSOUTH = 2, indexWEST = 3, indexUP = 4, indexDOWN = 5;
    }

    public class Vec2f
    {
        public float X, Y;
        public Vec2f(float x, float y) { X = x; Y = y; }
        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Clone() => new(X, Y, Z);
        public float DistanceSq(double x, double y, double z)
            => (float)((X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z));
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class Vec4f
    {
        public float R, G, B, A;
        public Vec4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Clone() => new(X, Y, Z);
        public Vec3d Set(Vec3d other) { X = other.X; Y = other.Y; Z = other.Z; return this; }
        public Vec3d AddCopy(double x, double y, double z) => new(X + x, Y + y, Z + z);
        public double SquareDistanceTo(double x, double y, double z)
            => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
        public float DistanceTo(Vec3d other) => (float)Math.Sqrt(SquareDistanceTo(other.X, other.Y, other.Z));
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos UpCopy(int dy = 1) => new(X, Y + dy, Z);
        public BlockPos DownCopy(int dy = 1) => new(X, Y - dy, Z);
        public bool Equals(BlockPos other) => other != null && X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }
}
