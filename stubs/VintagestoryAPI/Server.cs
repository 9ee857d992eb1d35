// Stand-in for the game's Vintagestory.API.Server (the game is not on this machine): the server
// API with only the members the mod calls.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        IServerNetworkAPI Network { get; }
    }

    public interface IServerEventAPI : IEventAPI
    {
        event Action<IServerPlayer> PlayerJoin;
    }

    public interface IServerPlayer : IPlayer
    {
        bool HasPrivilege(string privilegeCode);
        /// <summary>
        /// Sends the player the text of a lang key ("domain:key"), formatted with args.
        /// </summary>
        void SendLocalisedMessage(int groupId, string message, params object[] args);
    }

    public static class Privilege
    {
        public const string controlserver = "controlserver";
        public const string chat = "chat";
        public const string build = "build";
    }

    public interface IServerNetworkAPI
    {
        IServerNetworkChannel RegisterChannel(string channelName);
    }

    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IServerNetworkChannel
    {
        IServerNetworkChannel RegisterMessageType<T>();
        IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers);
    }
}
