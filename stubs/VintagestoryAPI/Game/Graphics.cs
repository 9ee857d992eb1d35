// Stand-in game (the game is not on this machine): the client's rendering without GL. Meshes,
// texture binds, draws and shader uniforms are recorded, so a run can show what was drawn; the
// draws and binds of the last frame are kept.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.StandIn
{
    public record Draw(MeshRef Mesh, int Texture, IReadOnlyDictionary<string, object> Uniforms);

    public class Graphics : IRenderAPI, IShaderAPI, IAmbientManager
    {
        private readonly StandInGame game;
        private int boundTexture, lastTextureId, lastProgramId;
        internal ShaderProgram activeProgram;

        public Graphics(StandInGame game) { this.game = game; }

        public List<MeshRef> Meshes { get; } = new();
        public List<Draw> Draws { get; } = new();
        public List<int> Binds { get; } = new();
        public Dictionary<string, ShaderProgram> Programs { get; } = new();
        public Dictionary<AssetLocation, int> Textures { get; } = new();
        public bool Blend { get; private set; }

        public float[] CurrentProjectionMatrix { get; } = Identity();
        public float[] CameraMatrixOriginf { get; } = Identity();
        public Vec4f FogColor { get; } = new(0.7f, 0.8f, 0.9f, 1f);
        public float FogDensity => 0.004f;
        public float FogMin => 0f;
        public float BlendedFlatFogDensity => 0f;
        public float BlendedFlatFogYPosForShader => 0f;

        private static float[] Identity() => Enumerable.Range(0, 16).Select(i => i % 5 == 0 ? 1f : 0f).ToArray();

        internal void BeginFrame()
        {
            Draws.Clear();
            Binds.Clear();
        }

        public MeshRef UploadMesh(MeshData data)
        {
            var meshRef = new MeshRef { Data = data };
            Meshes.Add(meshRef);
            return meshRef;
        }

        public void DeleteMesh(MeshRef meshRef)
        {
            if (meshRef == null) return;
            meshRef.Disposed = true;
            Meshes.Remove(meshRef);
        }

        public void RenderMesh(MeshRef meshRef)
        {
            if (meshRef == null || meshRef.Disposed) throw new InvalidOperationException("Rendering a mesh that was never uploaded or was deleted");
            if (activeProgram == null) throw new InvalidOperationException("Rendering with no shader program in use");
            Draws.Add(new Draw(meshRef, boundTexture, new Dictionary<string, object>(activeProgram.Uniforms)));
        }

        public void BindTexture2d(int textureId)
        {
            boundTexture = textureId;
            Binds.Add(textureId);
        }

        public void GlToggleBlend(bool blend) => Blend = blend;

        public int GetOrLoadTexture(AssetLocation name)
        {
            if (Textures.TryGetValue(name, out int id)) return id;
            if (game.Assets.Find(name) == null)
            {
                game.Logger.Error($"Texture {name} not found");
                return 0;
            }
            return Textures[name] = ++lastTextureId;
        }

        public void RemoveTexture(AssetLocation name) => Textures.Remove(name);

        public AssetLocation TextureName(int id) => Textures.FirstOrDefault(t => t.Value == id).Key;

        public IShaderProgram NewShaderProgram() => new ShaderProgram(this);
        public IShader NewShader(EnumShaderType shaderType) => new Shader(shaderType);

        public int RegisterMemoryShaderProgram(string name, IShaderProgram program)
        {
            Programs[name] = (ShaderProgram)program;
            return ++lastProgramId;
        }
    }

    public class Shader : IShader
    {
        public Shader(EnumShaderType type) { Type = type; }
        public EnumShaderType Type { get; }
        public string Code { get; set; }
    }

    public class ShaderProgram : IShaderProgram
    {
        private readonly Graphics graphics;
        public ShaderProgram(Graphics graphics) { this.graphics = graphics; }

        public IShader VertexShader { get; set; }
        public IShader FragmentShader { get; set; }
        public bool Compiled { get; private set; }
        public bool Disposed { get; private set; }
        public Dictionary<string, object> Uniforms { get; } = new();

        /// <summary>
        /// Only checks that both shaders have non-blank code; the game's program compiles and links
        /// the GLSL and returns false on errors, so faulty shader source still compiles here.
        /// </summary>
        public bool Compile() => Compiled = !string.IsNullOrWhiteSpace(VertexShader?.Code) && !string.IsNullOrWhiteSpace(FragmentShader?.Code);

        public void Use()
        {
            if (!Compiled || Disposed) throw new InvalidOperationException("Using a shader program that is not compiled");
            graphics.activeProgram = this;
        }

        public void Stop() => graphics.activeProgram = null;

        /// <summary>
        /// Throws unless this program is the one in use; in OpenGL a uniform call goes to whatever
        /// program is in use, so there the value would reach another program or raise a GL error
        /// instead.
        /// </summary>
        private void Set(string name, object value)
        {
            if (graphics.activeProgram != this) throw new InvalidOperationException($"Uniform {name} set while the program is not in use");
            Uniforms[name] = value;
        }

        public void Uniform(string uniformName, float value) => Set(uniformName, value);
        public void Uniform(string uniformName, Vec2f value) => Set(uniformName, value);
        public void Uniform(string uniformName, Vec3f value) => Set(uniformName, value);
        public void Uniform(string uniformName, Vec4f value) => Set(uniformName, value);
        public void UniformMatrix(string uniformName, float[] matrix) => Set(uniformName, matrix.ToArray());

        public void Dispose() => Disposed = true;
    }
}
