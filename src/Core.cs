/*
 * The mod's entry point. On both sides it registers the two footprint behaviours under the codes
 * that the entity patches and FootprintRegistry use. The server reads its settings, opens the
 * three sync channels and sends the current settings to each player who joins. The client reads
 * its own settings, opens the same channels with client handlers, creates the renderer and the
 * player tracker, and hands block changes to BlockChangeListener.
 */
using Footprints.src.behaviors.client;
using Footprints.src.behaviors.server;
using Footprints.src.Config;
using Footprints.src.configs;
using Footprints.src.eventsListeners;
using Footprints.src.managers;
using Footprints.src.managers.rendering;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Footprints
{
    public class Core : ModSystem
    {
        public static ICoreClientAPI cApi;
        public static ICoreServerAPI sApi;

        public static ConfigClient ConfigClient = new();
        /// <summary>
        /// In single player the server and client share this instance; a client of a remote server
        /// keeps the defaults until the server's settings arrive.
        /// </summary>
        public static ConfigServer ConfigServer = new();
        public static ConfigServer OriginalConfigServer;

        public static FootprintRenderer renderer;
        private PlayerFootprintTracker tracker;

        public override void Start(ICoreAPI api)
        {
            api.RegisterEntityBehaviorClass("EntityFootprintsBehavior", typeof(EntityFootprintsBehavior));
            api.RegisterEntityBehaviorClass("EntityFootprintsBehaviorSync", typeof(EntityFootprintsBehaviorSync));
        }

        public override void StartServerSide(ICoreServerAPI api)
        {
            sApi = api;
            ConfigServer = ModConfig.ReadConfig<ConfigServer>(api, "Footprints-Server.json");

            ClientServerConfigSync.serverChannel = api.Network.RegisterChannel(ClientServerConfigSync.Channel)
                .RegisterMessageType<ClientServerConfigSync.NetworkApiConfigClientServerSync>()
                .SetMessageHandler<ClientServerConfigSync.NetworkApiConfigClientServerSync>(ClientServerConfigSync.OnServerReceivedConfig);
            PlayerFootprintsSync.serverChannel = api.Network.RegisterChannel(PlayerFootprintsSync.FootprintsPlayerToggleChannel)
                .RegisterMessageType<PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg>();
            ServerConfigsSync.serverChannel = api.Network.RegisterChannel(ServerConfigsSync.ServerConfigsSyncChannel)
                .RegisterMessageType<ServerConfigsSync.NetworkApiConfigServerSync>();

            api.Event.PlayerJoin += OnPlayerJoin;
        }

        private void OnPlayerJoin(IServerPlayer player)
        {
            ClientServerConfigSync.serverChannel.SendPacket(new ClientServerConfigSync.NetworkApiConfigClientServerSync
            {
                ConfigData = JsonConvert.SerializeObject(ConfigServer)
            }, player);
            PlayerFootprintsSync.serverChannel.SendPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg { value = ConfigServer.AffectPlayer }, player);
            ServerConfigsSync.serverChannel.SendPacket(ServerConfigsSync.FromConfig(ConfigServer), player);
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            cApi = api;
            ConfigClient = ModConfig.ReadConfig<ConfigClient>(api, "Footprints-Client.json");

            ClientServerConfigSync.clientChannel = api.Network.RegisterChannel(ClientServerConfigSync.Channel)
                .RegisterMessageType<ClientServerConfigSync.NetworkApiConfigClientServerSync>()
                .SetMessageHandler<ClientServerConfigSync.NetworkApiConfigClientServerSync>(ClientServerConfigSync.OnClientReceivedConfig);
            api.Network.RegisterChannel(PlayerFootprintsSync.FootprintsPlayerToggleChannel)
                .RegisterMessageType<PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg>()
                .SetMessageHandler<PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg>(msg => tracker.AffectPlayer = msg.value);
            api.Network.RegisterChannel(ServerConfigsSync.ServerConfigsSyncChannel)
                .RegisterMessageType<ServerConfigsSync.NetworkApiConfigServerSync>()
                .SetMessageHandler<ServerConfigsSync.NetworkApiConfigServerSync>(OnClientReceivedServerConfigs);

            renderer = new FootprintRenderer(api);
            tracker = new PlayerFootprintTracker(api, renderer);

            api.Event.BlockChanged += BlockChangeListener.OnBlockChanged;
        }

        private static void OnClientReceivedServerConfigs(ServerConfigsSync.NetworkApiConfigServerSync packet)
        {
            if (!packet.BroadcastServerConfigs) return;

            ConfigServer.PlayerFootprintLifespan = packet.PlayerFootprintLifespan;
            ConfigServer.AnimalFootprintLifespan = packet.AnimalFootprintLifespan;
            ConfigServer.SurfaceMaterials = packet.SurfaceMaterials ?? new();
        }

        public override void Dispose()
        {
            // Only the client side starts the renderer, the tracker and the client-side stores.
            if (tracker == null) return;

            renderer?.Dispose();
            tracker.Dispose();
            FootprintTickManager.Dispose();
            TexturesManager.Dispose();
            UVCoordStorage.Dispose();
        }
    }
}
