/*
 * Static per-texture-id storage of print UV data. It holds a list of pixel rectangles for each
 * resolution, one rectangle per print variant, plus the image pixel size for each resolution and
 * an integer size type. The registry fills it. A variant index is chosen at random with
 * GetInitTextureIndex, and its rectangle is read back through GetCoords or GetRawUV. NormalizeUV
 * turns that rectangle into 0..1 corners. Unknown ids give -1, null, 1 or the default size type 2
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using components.Footprints;
using Footprints.src.components;

namespace Footprints.src.managers.rendering
{
    /// <summary>
    /// Central storage for tile-based UV coordinates.
    /// </summary>
    public class UVCoordStorage
    {
        private static Dictionary<string, List<Vector4>> uvCoordsDictionary_high = new();
        private static Dictionary<string, List<Vector4>> uvCoordsDictionary_low = new();

        private static Dictionary<string, Vector2> imageSizePerTextureId_low = new();
        private static Dictionary<string, Vector2> imageSizePerTextureId_high = new();

        private static Dictionary<string, int> sizeTypeDictionary = new();

        /// <summary>
        /// One shared Random serves every variant pick.
        /// </summary>
        private static Random random = new Random();

        public static void InitDict()
        {
            uvCoordsDictionary_high.Clear();
            uvCoordsDictionary_low.Clear();
            imageSizePerTextureId_low.Clear();
            imageSizePerTextureId_high.Clear();
            sizeTypeDictionary.Clear();
        }

        internal static void RegisterPrintTexture_High(string textureId, List<Vector4> coords)
        {
            uvCoordsDictionary_high[textureId] = coords;
        }

        internal static void RegisterPrintTexture_Low(string textureId, List<Vector4> coords)
        {
            uvCoordsDictionary_low[textureId] = coords;
        }

        internal static void RegisterImageSize_High(string textureId, Vector2 dimension)
        {
            imageSizePerTextureId_high[textureId] = dimension;
        }

        internal static void RegisterImageSize_Low(string textureId, Vector2 dimension)
        {
            imageSizePerTextureId_low[textureId] = dimension;
        }

        internal static void RegisterSizeType(string textureId, int sizeType)
        {
            sizeTypeDictionary[textureId] = sizeType;
        }

        static Dictionary<string, List<Vector4>> GetDict(bool isLowRes) => isLowRes ? uvCoordsDictionary_low : uvCoordsDictionary_high;

        /// <summary>
        /// Returns a variant index in [0, count), e.g. 0 to 3 for four rectangles, or -1 for an
        /// empty or unknown id. It is drawn against one resolution's list, which may hold a
        /// different count from the other resolution's list.
        /// </summary>
        public static int GetInitTextureIndex(string textureId, bool isLowRes)
        {
            if (string.IsNullOrEmpty(textureId) || !GetDict(isLowRes).TryGetValue(textureId, out var coords) || coords.Count == 0) return -1;
            return random.Next(coords.Count);
        }

        public static Vector4? GetCoords(Footprint fp, bool isLowRes)
        {
            var dict = isLowRes ? uvCoordsDictionary_low : uvCoordsDictionary_high;

            if (!dict.TryGetValue(fp.Texture, out var coords) || coords.Count == 0) return null;
            // Clamping covers a stored index that doesn't fit this resolution's list: index 5 with
            // three variants reads variant 2, and -1 reads variant 0.
            int idx = Math.Clamp(fp.TextureIndex, 0, coords.Count - 1);
            return coords[idx];
        }

        public static Vector4? GetRawUV(string textureId, int variantIndex, bool isLowRes)
        {
            if (string.IsNullOrEmpty(textureId)) return null;
            if (!GetDict(isLowRes).TryGetValue(textureId, out var coords) || coords.Count == 0) return null;
            int idx = Math.Clamp(variantIndex, 0, coords.Count - 1);
            return coords[idx];
        }

        /// <summary>
        /// Turns a pixel rectangle (x, y, width, height) into corner coordinates (u0, v0, u1, v1).
        /// For example, (32, 0, 32, 32) on a 128x64 image gives (0.25, 0, 0.5, 0.5).
        /// </summary>
        public static Vector4 NormalizeUV(Vector4 uvPixels, float atlasWidth, float atlasHeight)
        {
            return new Vector4(uvPixels.X / atlasWidth, uvPixels.Y / atlasHeight, (uvPixels.X + uvPixels.Z) / atlasWidth, (uvPixels.Y + uvPixels.W) / atlasHeight);
        }

        /// <summary>
        /// Unknown or empty ids get the default size type 2.
        /// </summary>
        public static int GetSizeTypeFromTexture(string textureId)
        {
            if (!string.IsNullOrEmpty(textureId) && sizeTypeDictionary.TryGetValue(textureId, out var size)) return size;
            return 2; // 2=md fallback
        }

        /// <summary>
        /// Returns null when no size was registered for that resolution.
        /// </summary>
        internal static Vector2? GetImageDimension(bool isLowRes, string textureId)
        {
            var dim = isLowRes ? imageSizePerTextureId_low : imageSizePerTextureId_high;
            if (!dim.TryGetValue(textureId, out var size))
                return null;
            return size;
        }

        /// <summary>
        /// Lists only ids that have high-resolution UVs; ids with low-resolution UVs only are left
        /// out.
        /// </summary>
        public static IEnumerable<string> GetAllTextureIds() => uvCoordsDictionary_high.Keys;

        public static int GetVariantCount(string textureId, bool isLowRes = false)
        {
            var dict = isLowRes ? uvCoordsDictionary_low : uvCoordsDictionary_high;
            // The count never drops below 1: an unknown id and an empty list both report 1.
            return dict.TryGetValue(textureId, out var coords) ? Math.Max(coords.Count, 1) : 1;
        }

        public static void Dispose()
        {
            InitDict();
        }
    }
}
