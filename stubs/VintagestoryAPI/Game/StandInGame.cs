// Stand-in game (the game is not on this machine): one process holding a server side and a client
// side, as single player does. It loads mods from their folders, keeps the blocks, entities and
// players, runs the clock that drives timers, network, entity sync and render frames, and offers
// the host what a person and the world would do: joining, walking, landing, spawning, moving.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public class StandInGame : IModLoader, IDisposable
    {
        public string DataPath { get; }
        public long ElapsedMilliseconds { get; private set; }
        public bool IsGamePaused { get; set; }
        public bool IsShuttingDown { get; private set; }

        public Logger Logger { get; } = new();
        public AssetManager Assets { get; } = new();
        public Graphics Graphics { get; }
        public Network Network { get; }
        public ServerApi Server { get; }
        public ClientApi Client { get; }

        public List<EntityProperties> EntityTypes { get; private set; } = new();
        public List<ServerPlayer> Players { get; } = new();
        /// <summary>
        /// The first player to join is the one whose client runs in this process.
        /// </summary>
        public ServerPlayer LocalPlayer => Players.FirstOrDefault();
        public HashSet<string> EnabledModIds { get; } = new() { "game", "survival", "creative" };

        private readonly List<Type> modSystemTypes = new();
        private readonly List<ModSystem> systems = new();
        private readonly Dictionary<string, Block> blockTypes = new();
        private readonly Dictionary<BlockPos, Block> blocks = new();
        private readonly Dictionary<long, (Entity Server, Entity Client)> entities = new();
        private long lastEntityId;

        public StandInGame(string dataPath)
        {
            DataPath = dataPath;
            Graphics = new Graphics(this);
            Network = new Network(this);
            Server = new ServerApi(this);
            Client = new ClientApi(this);

            AddBlockType("game:air", EnumBlockMaterial.Air, false);
            AddBlockType("game:soil-medium-normal", EnumBlockMaterial.Soil, true);
            AddBlockType("game:sand-granite", EnumBlockMaterial.Sand, true);
            AddBlockType("game:gravel-granite", EnumBlockMaterial.Gravel, true);
            AddBlockType("game:snowblock", EnumBlockMaterial.Snow, true);
            AddBlockType("game:rock-granite", EnumBlockMaterial.Stone, true);
            AddBlockType("game:tallgrass-medium-free", EnumBlockMaterial.Plant, false);
        }

        private void AddBlockType(string code, EnumBlockMaterial material, bool solid)
        {
            var block = new Block { Id = blockTypes.Count, Code = new AssetLocation(code), BlockMaterial = material };
            Array.Fill(block.SideSolid, solid);
            blockTypes[code] = block;
        }

        public bool IsModEnabled(string modID) => EnabledModIds.Contains(modID);

        /// <summary>
        /// Reads a mod folder: its modinfo.json, its assets/ and the ModSystems of its assemblies.
        /// An assembly the process can already load by name is used as it is.
        /// </summary>
        public void LoadMod(string folder)
        {
            var info = JObject.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json")));
            EnabledModIds.Add(((string)info["modid"]).ToLowerInvariant());
            Assets.AddFolder(Path.Combine(folder, "assets"));

            foreach (var dll in Directory.GetFiles(folder, "*.dll"))
            {
                Assembly assembly;
                try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(dll)); }
                catch (FileNotFoundException) { assembly = Assembly.LoadFrom(dll); }
                modSystemTypes.AddRange(assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract));
            }
        }

        /// <summary>
        /// Loads the entity types, then runs each side's ModSystems in ExecuteOrder: Start,
        /// StartServerSide or StartClientSide, AssetsFinalize.
        /// </summary>
        public void Start()
        {
            EntityTypes = Assets.LoadEntityTypes(Logger);
            foreach (SideApi side in new SideApi[] { Server, Client })
            {
                var sideSystems = modSystemTypes.Select(t => (ModSystem)Activator.CreateInstance(t))
                    .Where(s => s.ShouldLoad(side.Side)).OrderBy(s => s.ExecuteOrder()).ToList();
                systems.AddRange(sideSystems);
                foreach (var system in sideSystems) system.Start(side);
                foreach (var system in sideSystems)
                {
                    if (side is ServerApi server) system.StartServerSide(server);
                    else system.StartClientSide(Client);
                }
                foreach (var system in sideSystems) system.AssetsFinalize(side);
            }
        }

        // --- Clock ---

        /// <summary>
        /// Advances the world's time by dt seconds: delivers packets, moves entities by their
        /// motion, runs both sides' timers and tasks, syncs watched attributes to the clients'
        /// entities and renders one frame.
        /// </summary>
        public void Tick(float dt = 0.05f)
        {
            ElapsedMilliseconds += (long)Math.Round(dt * 1000);
            Network.Deliver();
            foreach (var (server, client) in entities.Values.ToList())
            {
                if (server is EntityPlayer || !server.Alive) continue;
                foreach (var entity in new[] { server, client })
                {
                    entity.Pos.X += server.Pos.Motion.X * dt * 60;
                    entity.Pos.Z += server.Pos.Motion.Z * dt * 60;
                }
            }
            Server.Events.Run();
            Client.Events.Run();
            foreach (var (server, client) in entities.Values.ToList())
            {
                foreach (var path in server.WatchedAttributes.DirtyPaths.ToList()) client.WatchedAttributes.Receive(path, server.WatchedAttributes[path]);
                server.WatchedAttributes.DirtyPaths.Clear();
            }
            Graphics.BeginFrame();
            foreach (var (renderer, stage) in Client.Events.Renderers.OrderBy(r => r.Stage).ThenBy(r => r.Renderer.RenderOrder).ToList())
                renderer.OnRenderFrame(dt, stage);
        }

        public void Run(double seconds, float dt = 0.05f)
        {
            for (double t = 0; t < seconds - 1e-9; t += dt) Tick(dt);
        }

        // --- Blocks ---

        public Block GetBlock(BlockPos pos) => blocks.TryGetValue(pos, out var block) ? block : blockTypes["game:air"];

        /// <summary>
        /// Places a block by code and tells the client, with the block that was there before.
        /// </summary>
        public void SetBlock(BlockPos pos, string code)
        {
            var oldBlock = GetBlock(pos);
            var key = new BlockPos(pos.X, pos.Y, pos.Z);
            if (code == "game:air") blocks.Remove(key);
            else blocks[key] = blockTypes[code];
            Client.Events.RaiseBlockChanged(key, oldBlock);
        }

        // --- Entities ---

        private T Make<T>(SideApi api, T entity, EntityProperties type, JsonObject[] behaviors, long id, Vec3d pos) where T : Entity
        {
            entity.EntityId = id;
            entity.Api = api;
            entity.Code = type.Code;
            entity.Properties = type;
            entity.Pos.X = pos.X; entity.Pos.Y = pos.Y; entity.Pos.Z = pos.Z;
            entity.AnimManager = new AnimationManager();
            foreach (var json in behaviors)
            {
                if (!api.behaviorClasses.TryGetValue(json["code"].AsString() ?? "", out var behaviorClass)) continue;
                var behavior = (EntityBehavior)Activator.CreateInstance(behaviorClass, entity);
                entity.behaviors.Add(behavior);
                behavior.Initialize(type, json);
            }
            return entity;
        }

        private void Spawned(Entity server, Entity client)
        {
            entities[server.EntityId] = (server, client);
            foreach (var behavior in server.behaviors) behavior.OnEntitySpawn();
            foreach (var behavior in client.behaviors) behavior.OnEntitySpawn();
            Client.Events.RaiseSpawn(client);
        }

        private EntityProperties Type(string code) => EntityTypes.First(t => t.Code.Equals(new AssetLocation(code)));

        /// <summary>
        /// Spawns an entity of the given type on both sides and returns the server's copy.
        /// </summary>
        public Entity SpawnEntity(string code, Vec3d pos)
        {
            var type = Type(code);
            long id = ++lastEntityId;
            var server = Make(Server, new Entity(), type, type.Server.BehaviorsAsJsonObj, id, pos);
            var client = Make(Client, new Entity(), type, type.Client.BehaviorsAsJsonObj, id, pos);
            Spawned(server, client);
            return server;
        }

        public Entity ClientCopy(Entity serverEntity) => entities[serverEntity.EntityId].Client;

        /// <summary>
        /// Sets the motion (blocks per 1/60 s) that the clock moves the entity by, and turns it
        /// to face that way.
        /// </summary>
        public void SetMotion(Entity serverEntity, double x, double z)
        {
            foreach (var entity in new[] { serverEntity, ClientCopy(serverEntity) })
            {
                entity.Pos.Motion = new Vec3d(x, 0, z);
                if (x != 0 || z != 0) entity.Pos.Yaw = MathF.Atan2((float)x, (float)z);
            }
        }

        public void Despawn(Entity serverEntity, EnumDespawnReason reason)
        {
            var (server, client) = entities[serverEntity.EntityId];
            var data = new EntityDespawnData { Reason = reason };
            entities.Remove(serverEntity.EntityId);
            foreach (var behavior in server.behaviors) behavior.OnEntityDespawn(data);
            foreach (var behavior in client.behaviors) behavior.OnEntityDespawn(data);
            Client.Events.RaiseDespawn(client, data);
        }

        /// <summary>
        /// The player's entity leaves the client's view range and is later loaded there again as a
        /// new entity.
        /// </summary>
        public void ReloadPlayer(ServerPlayer player)
        {
            var (server, client) = entities[player.Entity.EntityId];
            var data = new EntityDespawnData { Reason = EnumDespawnReason.OutOfRange };
            foreach (var behavior in client.behaviors) behavior.OnEntityDespawn(data);
            Client.Events.RaiseDespawn(client, data);

            var type = Type("game:player");
            var loaded = Make(Client, new EntityPlayer { PlayerUID = player.PlayerUID }, type, type.Client.BehaviorsAsJsonObj, server.EntityId, client.Pos.XYZ);
            entities[server.EntityId] = (server, loaded);
            player.ClientPlayer.Entity = loaded;
            foreach (var behavior in loaded.behaviors) behavior.OnEntityLoaded();
            Client.Events.RaiseLoaded(loaded);
        }

        public void Kill(Entity serverEntity)
        {
            var (server, client) = entities[serverEntity.EntityId];
            foreach (var entity in new[] { server, client })
            {
                entity.Alive = false;
                foreach (var behavior in entity.behaviors) behavior.OnEntityDeath(new DamageSource());
            }
        }

        // --- Players ---

        /// <summary>
        /// A player joins: the server's join event, then the player's entity on both sides.
        /// An admin has every privilege; others may chat and build.
        /// </summary>
        public ServerPlayer JoinPlayer(string name, Vec3d pos, bool admin = false)
        {
            var type = Type("game:player");
            long id = ++lastEntityId;
            string uid = "uid-" + name;
            var server = Make(Server, new EntityPlayer { PlayerUID = uid }, type, type.Server.BehaviorsAsJsonObj, id, pos);
            var client = Make(Client, new EntityPlayer { PlayerUID = uid }, type, type.Client.BehaviorsAsJsonObj, id, pos);
            var player = new ServerPlayer(this, uid, name, server, new ClientPlayer(uid, name, client));
            player.Privileges.UnionWith(admin ? new[] { Privilege.controlserver, Privilege.chat, Privilege.build } : new[] { Privilege.chat, Privilege.build });
            Players.Add(player);
            Server.Events.RaisePlayerJoin(player);
            Spawned(server, client);
            return player;
        }

        /// <summary>
        /// One step of a walking player: moves both copies, faces the step's direction, sets the
        /// motion to a tenth of the step and raises the client entity's footstep event.
        /// </summary>
        public void WalkPlayer(ServerPlayer player, double dx, double dz)
        {
            foreach (var entity in new Entity[] { player.Entity, player.ClientPlayer.Entity })
            {
                entity.Pos.X += dx;
                entity.Pos.Z += dz;
                entity.Pos.Motion = new Vec3d(dx / 10, 0, dz / 10);
                entity.Pos.Yaw = MathF.Atan2((float)dx, (float)dz);
            }
            player.ClientPlayer.Entity.FootStep();
        }

        /// <summary>
        /// The player lands with the given vertical motion (negative falling).
        /// </summary>
        public void LandPlayer(ServerPlayer player, double motionY) => player.ClientPlayer.Entity.Impact(motionY);

        public void Dispose()
        {
            if (IsShuttingDown) return;
            IsShuttingDown = true;
            for (int i = systems.Count - 1; i >= 0; i--) systems[i].Dispose();
        }
    }

    public class ServerPlayer : IServerPlayer
    {
        private readonly StandInGame game;

        public ServerPlayer(StandInGame game, string uid, string name, EntityPlayer entity, ClientPlayer clientPlayer)
        {
            this.game = game;
            PlayerUID = uid;
            PlayerName = name;
            Entity = entity;
            ClientPlayer = clientPlayer;
        }

        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; }
        public ClientPlayer ClientPlayer { get; }
        public HashSet<string> Privileges { get; } = new();
        public List<string> Messages { get; } = new();
        /// <summary>
        /// Packets sent to this player while its client does not run in this process.
        /// </summary>
        public List<object> ReceivedPackets { get; } = new();

        public bool HasPrivilege(string privilegeCode) => Privileges.Contains(privilegeCode);

        public void SendLocalisedMessage(int groupId, string message, params object[] args)
        {
            string text = game.Assets.Lang(game.Logger, message, args);
            Messages.Add(text);
            game.Logger.Notification($"[Chat to {PlayerName}] {text}");
        }
    }

    public class ClientPlayer : IClientPlayer
    {
        public ClientPlayer(string uid, string name, EntityPlayer entity) { PlayerUID = uid; PlayerName = name; Entity = entity; }
        public string PlayerUID { get; }
        public string PlayerName { get; }
        public EntityPlayer Entity { get; internal set; }
    }

    /// <summary>
    /// Starting an animation asks every OnStartAnimation handler; stopping one that plays tells the
    /// OnAnimationStopped handlers.
    /// </summary>
    public class AnimationManager : IAnimationManager
    {
        public event StartAnimationDelegate OnStartAnimation;
        public event Action<string> OnAnimationStopped;
        public HashSet<string> Playing { get; } = new();

        public bool StartAnimation(string configCode)
        {
            var meta = new AnimationMetaData { Code = configCode };
            var handling = EnumHandling.PassThrough;
            foreach (StartAnimationDelegate handler in OnStartAnimation?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                if (!handler(ref meta, ref handling)) return false;
                if (handling == EnumHandling.PreventSubsequent) break;
            }
            return Playing.Add(configCode);
        }

        public void StopAnimation(string code)
        {
            if (Playing.Remove(code)) OnAnimationStopped?.Invoke(code);
        }
    }
}
