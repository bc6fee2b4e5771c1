/*
 * Stand-in for R2API's networking module (R2API.Networking), not R2API's own code. There is one
 * process and no wire: Send writes the message with NetworkWriter, and this process, as every client
 * (and the server), gets a new instance of the registered type read back from those bytes, then
 * OnReceived runs. A type that was not registered is refused.
 */
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
    }

    public static class NetworkingAPI
    {
        public const string PluginGUID = "com.bepis.r2api.networking";

        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => messageTypes.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            var type = message.GetType();
            if (!NetworkingAPI.messageTypes.Contains(type))
                throw new InvalidOperationException($"{type.FullName} is not a registered message type");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            received.OnReceived();
        }
    }
}
