// Stand-in game (the game is not on this machine): network channels by name on each side. Packets
// are serialized with protobuf-net, as on the wire, and handed to the other side's handler on the
// game's next tick.
using System;
using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.StandIn
{
    public class Network
    {
        private readonly StandInGame game;
        private readonly Dictionary<string, ServerChannel> serverChannels = new();
        private readonly Dictionary<string, ClientChannel> clientChannels = new();
        private readonly Queue<Action> inFlight = new();

        public Network(StandInGame game) { this.game = game; }

        internal ServerChannel Server(string name)
            => serverChannels.TryGetValue(name, out var channel) ? channel : serverChannels[name] = new ServerChannel(this, name);

        internal ClientChannel Client(string name)
            => clientChannels.TryGetValue(name, out var channel) ? channel : clientChannels[name] = new ClientChannel(this, name);

        private static byte[] Serialize<T>(T message)
        {
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, message);
            return stream.ToArray();
        }

        private static T Deserialize<T>(byte[] bytes) => ProtoBuf.Serializer.Deserialize<T>(new MemoryStream(bytes));

        /// <summary>
        /// Sends a packet to the server as if the given player's client had sent it.
        /// </summary>
        public void SendToServer<T>(ServerPlayer from, string channelName, T message)
        {
            byte[] bytes = Serialize(message);
            inFlight.Enqueue(() =>
            {
                if (serverChannels.TryGetValue(channelName, out var channel)) channel.Receive(from, Deserialize<T>(bytes));
            });
        }

        /// <summary>
        /// Only the local player's client runs in this process; packets for other players are
        /// kept on those players.
        /// </summary>
        internal void SendToClient<T>(ServerPlayer to, string channelName, T message)
        {
            byte[] bytes = Serialize(message);
            if (to != LocalPlayer)
            {
                // The packet goes straight into the list, decoded at once without waiting for
                // Tick; in the game it would be sent over the network to that player's own client.
                to.ReceivedPackets.Add(Deserialize<T>(bytes));
                return;
            }
            inFlight.Enqueue(() =>
            {
                if (clientChannels.TryGetValue(channelName, out var channel)) channel.Receive(Deserialize<T>(bytes));
            });
        }

        internal void Deliver()
        {
            while (inFlight.TryDequeue(out var delivery)) delivery();
        }

        internal List<ServerPlayer> Players => game.Players;
        internal ServerPlayer LocalPlayer => game.LocalPlayer;
    }

    public abstract class Channel
    {
        protected readonly Network network;
        public string Name { get; }
        private readonly HashSet<Type> types = new();
        protected readonly Dictionary<Type, Delegate> handlers = new();

        protected Channel(Network network, string name) { this.network = network; Name = name; }

        protected void Register<T>() => types.Add(typeof(T));

        protected void CheckRegistered<T>()
        {
            if (!types.Contains(typeof(T))) throw new InvalidOperationException($"Message type {typeof(T).Name} is not registered on channel {Name}");
        }
    }

    public class ServerChannel : Channel, IServerNetworkChannel
    {
        public ServerChannel(Network network, string name) : base(network, name) { }

        public IServerNetworkChannel RegisterMessageType<T>() { Register<T>(); return this; }

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            CheckRegistered<T>();
            foreach (var player in players) network.SendToClient((ServerPlayer)player, Name, message);
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            CheckRegistered<T>();
            foreach (var player in network.Players)
                if (Array.IndexOf(exceptPlayers, player) < 0) network.SendToClient(player, Name, message);
        }

        internal void Receive<T>(ServerPlayer from, T message)
        {
            CheckRegistered<T>();
            if (handlers.TryGetValue(typeof(T), out var handler)) ((NetworkClientMessageHandler<T>)handler)(from, message);
        }
    }

    public class ClientChannel : Channel, IClientNetworkChannel
    {
        public ClientChannel(Network network, string name) : base(network, name) { }

        public IClientNetworkChannel RegisterMessageType<T>() { Register<T>(); return this; }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) { handlers[typeof(T)] = handler; return this; }

        public void SendPacket<T>(T message)
        {
            CheckRegistered<T>();
            network.SendToServer(network.LocalPlayer, Name, message);
        }

        internal void Receive<T>(T message)
        {
            CheckRegistered<T>();
            if (handlers.TryGetValue(typeof(T), out var handler)) ((NetworkServerMessageHandler<T>)handler)(message);
        }
    }
}
