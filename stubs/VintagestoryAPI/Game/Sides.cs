// Stand-in game (the game is not on this machine): the server and client sides of one process,
// as in single player. Each side has its own API object, events, timers and world view over the
// game's shared blocks and entity types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public abstract class SideApi : ICoreAPI
    {
        public StandInGame Game { get; }
        public EnumAppSide Side { get; }
        public SideEvents Events { get; }
        public SideWorld WorldView { get; }
        internal readonly Dictionary<string, Type> behaviorClasses = new();

        protected SideApi(StandInGame game, EnumAppSide side)
        {
            Game = game;
            Side = side;
            Events = new SideEvents(game);
            WorldView = new SideWorld(game, side);
        }

        public ILogger Logger => Game.Logger;
        public IAssetManager Assets => Game.Assets;
        public IWorldAccessor World => WorldView;
        public IEventAPI Event => Events;
        public IModLoader ModLoader => Game;

        public void RegisterEntityBehaviorClass(string className, Type behavior) => behaviorClasses[className] = behavior;

        private string ConfigPath(string filename) => Path.Combine(Game.DataPath, "ModConfig", filename);

        public T LoadModConfig<T>(string filename)
        {
            string path = ConfigPath(filename);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
        }

        public void StoreModConfig<T>(T jsonSerializeableData, string filename)
        {
            string path = ConfigPath(filename);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
        }
    }

    public class ServerApi : SideApi, ICoreServerAPI, IServerNetworkAPI
    {
        public ServerApi(StandInGame game) : base(game, EnumAppSide.Server) { }
        IServerEventAPI ICoreServerAPI.Event => Events;
        public IServerNetworkAPI Network => this;
        public IServerNetworkChannel RegisterChannel(string channelName) => Game.Network.Server(channelName);
    }

    public class ClientApi : SideApi, ICoreClientAPI, IClientNetworkAPI
    {
        public ClientApi(StandInGame game) : base(game, EnumAppSide.Client) { }
        IClientEventAPI ICoreClientAPI.Event => Events;
        IClientWorldAccessor ICoreClientAPI.World => WorldView;
        public IClientNetworkAPI Network => this;
        public IClientNetworkChannel RegisterChannel(string channelName) => Game.Network.Client(channelName);
        public IRenderAPI Render => Game.Graphics;
        public IShaderAPI Shader => Game.Graphics;
        public IAmbientManager Ambient => Game.Graphics;
        public bool IsShuttingDown => Game.IsShuttingDown;
        public bool IsGamePaused => Game.IsGamePaused;
    }

    public class SideWorld : IClientWorldAccessor, IBlockAccessor, IGameCalendar
    {
        private readonly StandInGame game;
        public SideWorld(StandInGame game, EnumAppSide side) { this.game = game; Side = side; }

        public EnumAppSide Side { get; }
        public List<EntityProperties> EntityTypes => game.EntityTypes;
        public IBlockAccessor BlockAccessor => this;
        public long ElapsedMilliseconds => game.ElapsedMilliseconds;
        public IGameCalendar Calendar => this;
        public IPlayer[] AllPlayers => Side == EnumAppSide.Server
            ? game.Players.ToArray()
            : game.Players.Select(p => (IPlayer)p.ClientPlayer).ToArray();
        public IClientPlayer Player => Side == EnumAppSide.Client ? game.LocalPlayer?.ClientPlayer : null;
        /// <summary>
        /// Both sides read the game's one block dictionary, so a placed block is seen on the server
        /// and the client at once; in the game each side keeps its own chunk data and the client
        /// learns of changes from the server.
        /// </summary>
        public Block GetBlock(BlockPos pos) => game.GetBlock(pos);
    }

    /// <summary>
    /// Timers, main-thread tasks and the events of one side. Run is called by the game's clock.
    /// </summary>
    public class SideEvents : IClientEventAPI, IServerEventAPI
    {
        private class Timer { public long Id, Due, Last; public int Interval; public Action<float> Handler; }

        private readonly StandInGame game;
        private readonly List<Timer> callbacks = new(), listeners = new();
        private readonly Queue<Action> mainThreadTasks = new();
        private long lastId;
        public List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers { get; } = new();

        public SideEvents(StandInGame game) { this.game = game; }

        public event ActionBoolReturn ReloadShader;
        public event Action ReloadTextures;
        public event Action<Entity> OnEntitySpawn;
        public event Action<Entity> OnEntityLoaded;
        public event Action<Entity, EntityDespawnData> OnEntityDespawn;
        public event Action<BlockPos, Block> BlockChanged;
        public event Action<IServerPlayer> PlayerJoin;

        public long RegisterCallback(Action<float> handler, int millisecondDelay)
        {
            var timer = new Timer { Id = ++lastId, Due = game.ElapsedMilliseconds + millisecondDelay, Last = game.ElapsedMilliseconds, Handler = handler };
            callbacks.Add(timer);
            return timer.Id;
        }

        public long RegisterGameTickListener(Action<float> handler, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var timer = new Timer { Id = ++lastId, Due = game.ElapsedMilliseconds + millisecondInterval + initialDelayOffsetMs, Last = game.ElapsedMilliseconds, Interval = millisecondInterval, Handler = handler };
            listeners.Add(timer);
            return timer.Id;
        }

        public void UnregisterGameTickListener(long listenerId) => listeners.RemoveAll(t => t.Id == listenerId);

        /// <summary>
        /// The profiling name is dropped; in the game it only labels the renderer in the frame
        /// profiler.
        /// </summary>
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));
        public void EnqueueMainThreadTask(Action action, string code) => mainThreadTasks.Enqueue(action);

        /// <summary>
        /// Runs the callbacks and tick listeners that are due, then the queued main-thread tasks.
        /// </summary>
        public void Run()
        {
            long now = game.ElapsedMilliseconds;
            foreach (var timer in callbacks.Where(t => t.Due <= now).OrderBy(t => t.Due).ToList())
            {
                callbacks.Remove(timer);
                timer.Handler((now - timer.Last) / 1000f);
            }
            foreach (var timer in listeners.Where(t => t.Due <= now).ToList())
            {
                if (!listeners.Contains(timer)) continue;
                timer.Handler((now - timer.Last) / 1000f);
                timer.Last = now;
                timer.Due = now + timer.Interval;
            }
            while (mainThreadTasks.TryDequeue(out var task)) task();
        }

        public void RaiseReloadShader() => ReloadShader?.Invoke();
        public void RaiseReloadTextures() => ReloadTextures?.Invoke();
        internal void RaiseSpawn(Entity entity) => OnEntitySpawn?.Invoke(entity);
        internal void RaiseLoaded(Entity entity) => OnEntityLoaded?.Invoke(entity);
        internal void RaiseDespawn(Entity entity, EntityDespawnData data) => OnEntityDespawn?.Invoke(entity, data);
        internal void RaiseBlockChanged(BlockPos pos, Block oldBlock) => BlockChanged?.Invoke(pos, oldBlock);
        internal void RaisePlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);
    }

    /// <summary>
    /// Prints each line to the console and keeps it for reading.
    /// </summary>
    public class Logger : ILogger
    {
        private readonly List<string> lines = new();
        public bool Echo { get; set; } = true;

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);

        private void Log(string level, string format, object[] args)
        {
            string line = $"[{level}] " + (args.Length == 0 ? format : string.Format(format, args));
            lock (lines) lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
    }
}
