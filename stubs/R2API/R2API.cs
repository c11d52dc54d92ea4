// Stand-in for R2API: PrefabAPI's prefab clones and NetworkingAPI's messages and requests.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A copy of the prefab that is itself a prefab: outside the scene, named as given.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) =>
            Engine.CloneTree(g, null, null, null, nameToSet, true);
    }
}

namespace R2API.Networking
{
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    /// <summary>
    /// Messages travel as bytes: the sender serialises, the receiver makes a new instance of the
    /// registered type and deserialises it. The host is the server and its own local client.
    /// </summary>
    public static class NetworkingAPI
    {
        private static readonly HashSet<Type> Messages = new();
        private static readonly Dictionary<Type, Type> Requests = new();

        public static void RegisterMessageType<TMessage>() where TMessage : INetMessage, new() => Messages.Add(typeof(TMessage));

        public static void RegisterRequestTypes<TRequest, TReply>()
            where TRequest : INetRequest<TRequest, TReply>, new()
            where TReply : INetRequestReply<TRequest, TReply>, new() => Requests[typeof(TRequest)] = typeof(TReply);

        internal static T Deliver<T>(ISerializableObject sent) where T : ISerializableObject
        {
            var writer = new NetworkWriter();
            sent.Serialize(writer);
            var received = (T)Activator.CreateInstance(sent.GetType(), true);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            return received;
        }

        internal static bool IsMessage(Type type) => Messages.Contains(type);
        internal static bool IsRequest(Type type) => Requests.ContainsKey(type);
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

    public interface INetRequest<TRequest, TReply> : ISerializableObject
        where TRequest : INetRequest<TRequest, TReply> where TReply : INetRequestReply<TRequest, TReply>
    {
        TReply OnRequestReceived();
    }

    public interface INetRequestReply<TRequest, TReply> : ISerializableObject
        where TRequest : INetRequest<TRequest, TReply> where TReply : INetRequestReply<TRequest, TReply>
    {
        void OnReplyReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>To the clients the host's own client receives it; to the server the host receives it.</summary>
        public static void Send(this INetMessage message, Networking.NetworkDestination destination)
        {
            if (!Networking.NetworkingAPI.IsMessage(message.GetType())) throw new InvalidOperationException(message.GetType() + " is not registered");
            if (destination == Networking.NetworkDestination.Clients ? NetworkClient.active : NetworkServer.active)
                Networking.NetworkingAPI.Deliver<INetMessage>(message).OnReceived();
        }

        /// <summary>The server answers the request and the reply comes back to this client.</summary>
        public static void Send<TRequest, TReply>(this TRequest request, Networking.NetworkDestination destination)
            where TRequest : INetRequest<TRequest, TReply> where TReply : INetRequestReply<TRequest, TReply>
        {
            if (!Networking.NetworkingAPI.IsRequest(typeof(TRequest))) throw new InvalidOperationException(typeof(TRequest) + " is not registered");
            if (!NetworkServer.active) return;
            var reply = Networking.NetworkingAPI.Deliver<TRequest>(request).OnRequestReceived();
            Networking.NetworkingAPI.Deliver<TReply>(reply).OnReplyReceived();
        }
    }
}
