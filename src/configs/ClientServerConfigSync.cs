/*
 * Carries the server footprint settings as a JSON string over one network channel in both
 * directions. A client that receives the packet replaces its copy of the server settings. When a
 * client sends one, the server checks the sender's controlserver privilege, then stores and saves
 * the new settings. It then rebroadcasts them to every client on this channel and on the
 * player-toggle and server-settings channels. All three static server channel fields must be
 * assigned before OnServerReceivedConfig can broadcast.
 */
using Footprints.src;
using Footprints.src.behaviors.server;
using Footprints.src.Config;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Footprints.src.configs
{
    class ClientServerConfigSync
    {

        public static IServerNetworkChannel serverChannel;
        public static IClientNetworkChannel clientChannel;
        public static readonly string Channel = "footprints_config";

        /// <summary>
        /// ImplicitFields.AllPublic lets protobuf-net serialize ConfigData without an explicit
        /// member number.
        /// </summary>
        [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
        public class NetworkApiConfigClientServerSync
        {
            public string ConfigData;
        }

        public static void OnClientReceivedConfig(NetworkApiConfigClientServerSync packet)
        {
            if (string.IsNullOrEmpty(packet.ConfigData)) { return; }

            ConfigServer configServer = JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData);

            if (configServer == null) { return; }

            Core.ConfigServer = configServer;
            // Parsing the JSON a second time gives OriginalConfigServer its own object, so later
            // edits to Core.ConfigServer do not change it; only if that second parse yields null
            // do both fields share one instance.
            Core.OriginalConfigServer = JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData) ?? configServer;
        }

        public static void OnServerReceivedConfig(IServerPlayer player, NetworkApiConfigClientServerSync packet)
        {
            if (string.IsNullOrEmpty(packet.ConfigData)) { return; }

            // A sender without controlserver gets a chat notice, and the settings are dropped
            // before anything is parsed, saved or sent.
            if (!player.HasPrivilege(Privilege.controlserver))
            {
                player.SendLocalisedMessage(GlobalConstants.CurrentChatGroup, "footprints:missing-permission");
                return;
            }

            ConfigServer configServer = JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData);

            if (configServer == null)
            {
                return;
            }

            Core.ConfigServer = configServer;
            ModConfig.WriteConfig(Core.sApi, "Footprints-Server.json", Core.ConfigServer);

            // The same packet goes back to all clients, the sender included, so every client runs
            // OnClientReceivedConfig with the new JSON.
            serverChannel
                .BroadcastPacket(packet);

            PlayerFootprintsSync.serverChannel
                .BroadcastPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg { value = Core.ConfigServer.AffectPlayer });

            ServerConfigsSync.serverChannel.BroadcastPacket(ServerConfigsSync.FromConfig(Core.ConfigServer));
        }
    }
}
