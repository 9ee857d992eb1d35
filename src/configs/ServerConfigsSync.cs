/*
 * Defines the packet that pushes four server-wide footprint settings to clients;
 * OnServerReceivedConfig fills it from the current server config and broadcasts it after an admin
 * change. The numbered ProtoMember tags fix each field's position on the wire.
 */
using Footprints.src.Config;
using ProtoBuf;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace Footprints.src.configs
{
    class ServerConfigsSync
    {
        public static IServerNetworkChannel serverChannel;
        public static readonly string ServerConfigsSyncChannel = "footprintsServerConfigSync";

        [ProtoContract]
        public class NetworkApiConfigServerSync
        {
            [ProtoMember(1)]
            public bool BroadcastServerConfigs;
            [ProtoMember(2)]
            public int PlayerFootprintLifespan;
            [ProtoMember(3)]
            public int AnimalFootprintLifespan;
            [ProtoMember(4)]
            public List<string> SurfaceMaterials;
        }

        public static NetworkApiConfigServerSync FromConfig(ConfigServer config) => new()
        {
            BroadcastServerConfigs = config.BroadcastServerConfigs,
            PlayerFootprintLifespan = config.PlayerFootprintLifespan,
            AnimalFootprintLifespan = config.AnimalFootprintLifespan,
            SurfaceMaterials = config.SurfaceMaterials
        };
    }
}
