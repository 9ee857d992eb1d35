// Stand-in for the game's Vintagestory.API.Client (the game is not on this machine): the client
// API with only the members the mod calls. There is no GL here: the stand-in game records what is
// uploaded, bound and drawn instead.
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientWorldAccessor World { get; }
        IClientNetworkAPI Network { get; }
        IRenderAPI Render { get; }
        IShaderAPI Shader { get; }
        IAmbientManager Ambient { get; }
        bool IsShuttingDown { get; }
        bool IsGamePaused { get; }
    }

    public interface IClientEventAPI : IEventAPI
    {
        event ActionBoolReturn ReloadShader;
        event Action ReloadTextures;
        event Action<Entity> OnEntitySpawn;
        event Action<Entity> OnEntityLoaded;
        event Action<Entity, EntityDespawnData> OnEntityDespawn;
        event Action<BlockPos, Block> BlockChanged;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
        void EnqueueMainThreadTask(Action action, string code);
    }

    public delegate bool ActionBoolReturn();

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
    }

    public interface IClientPlayer : IPlayer { }

    public interface IClientNetworkAPI
    {
        IClientNetworkChannel RegisterChannel(string channelName);
    }

    public delegate void NetworkServerMessageHandler<T>(T packet);

    public interface IClientNetworkChannel
    {
        IClientNetworkChannel RegisterMessageType<T>();
        IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
        void SendPacket<T>(T message);
    }

    /// <summary>
    /// Only these seven render stages exist in this stub. The game's enum also has shadow stages
    /// between AfterOIT and AfterPostProcessing, so the numeric values of AfterPostProcessing and
    /// later stages differ from the game's, and only the names can be relied on to match.
    /// </summary>
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, AfterPostProcessing, Ortho, Done }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IRenderAPI
    {
        float[] CurrentProjectionMatrix { get; }
        float[] CameraMatrixOriginf { get; }
        Vec4f FogColor { get; }
        float FogDensity { get; }
        float FogMin { get; }
        MeshRef UploadMesh(MeshData data);
        void DeleteMesh(MeshRef meshRef);
        void RenderMesh(MeshRef meshRef);
        void BindTexture2d(int textureId);
        void GlToggleBlend(bool blend);
        /// <summary>
        /// The id of the texture at that asset location, loading it on first use.
        /// </summary>
        int GetOrLoadTexture(AssetLocation name);
        void RemoveTexture(AssetLocation name);
    }

    public interface IAmbientManager
    {
        float BlendedFlatFogDensity { get; }
        float BlendedFlatFogYPosForShader { get; }
    }

    public enum EnumShaderType { VertexShader, FragmentShader }

    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        int RegisterMemoryShaderProgram(string name, IShaderProgram program);
    }

    public interface IShader
    {
        EnumShaderType Type { get; }
        string Code { get; set; }
    }

    public interface IShaderProgram : IDisposable
    {
        IShader VertexShader { get; set; }
        IShader FragmentShader { get; set; }
        bool Compile();
        void Use();
        void Stop();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, Vec2f value);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
    }

    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public byte[] Rgba;
        public int[] Indices;
    }

    public class MeshRef
    {
        public MeshData Data { get; init; }
        public bool Disposed { get; set; }
    }

    public static class QuadMeshUtil
    {
        /// <summary>
        /// A quad in the XY plane from (x, y) to (x + dw, y + dh) at depth z, white, with UVs
        /// from 0 to 1.
        /// </summary>
        public static MeshData GetCustomQuadModelData(float x, float y, float z, float dw, float dh)
        {
            return new MeshData
            {
                xyz = new[] { x, y, z, x + dw, y, z, x + dw, y + dh, z, x, y + dh, z },
                Uv = new[] { 0f, 0f, 1f, 0f, 1f, 1f, 0f, 1f },
                Rgba = Enumerable.Repeat((byte)255, 16).ToArray(),
                Indices = new[] { 0, 1, 2, 0, 2, 3 }
            };
        }
    }
}
