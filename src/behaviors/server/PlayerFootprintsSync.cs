/*
 * Defines the packet that tells clients whether player footprints are enabled; the server
 * broadcasts it with ConfigServer.AffectPlayer whenever an admin updates the server settings.
 */
using ProtoBuf;
using Vintagestory.API.Server;

namespace Footprints.src.behaviors.server
{
    class PlayerFootprintsSync
    {
        public static IServerNetworkChannel serverChannel;
        public static readonly string FootprintsPlayerToggleChannel = "footprintsPlayerToggle";

        [ProtoContract]
        public class NetworkApiConfigAffectPlayerMsg
        {
            [ProtoMember(1)]
            public bool value;
        }
    }
}
