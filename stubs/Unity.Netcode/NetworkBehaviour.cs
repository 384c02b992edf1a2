// Stand-in for Netcode's NetworkBehaviour, including the members that hand-expanded RPC code calls: sends loop back to
// the handler registered for the RPC id on the same object, with a reader over what was written.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;
        readonly Dictionary<uint, RpcReceiveHandler> rpcHandlers = new();

        protected NetworkBehaviour()
        {
            __initializeVariables();
            __initializeRpcs();
        }

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject is { } o ? o.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject is { } o && o.IsSpawned;
        public bool IsServer => Running && NetworkManager.IsServer;
        public bool IsHost => Running && NetworkManager.IsHost;
        public bool IsClient => Running && NetworkManager.IsClient;
        // The host, client 0, owns every object.
        public bool IsOwner => Running && IsSpawned;

        bool Running
        {
            get { var manager = NetworkManager; return manager != null && manager.IsListening; }
        }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        protected virtual void __initializeVariables() { }
        protected virtual void __initializeRpcs() { }
        /// <summary>
        /// The method name is dropped and only the id-to-handler entry is kept, unlike Netcode,
        /// which also records the name for each RPC id.
        /// </summary>
        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) => rpcHandlers[hash] = handler;
        protected internal virtual string __getTypeName() => nameof(NetworkBehaviour);

        protected FastBufferWriter __beginSendServerRpc(uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery) => FastBufferWriter.Open();
        /// <summary>
        /// The params and delivery mode are ignored, and the handler on this same object runs
        /// before this returns, unlike Netcode, which sends a message over its transport and runs
        /// the handler where it arrives.
        /// </summary>
        protected void __endSendServerRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ServerRpcParams serverRpcParams, RpcDelivery rpcDelivery)
            => Deliver(bufferWriter, rpcMethodId);
        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) => FastBufferWriter.Open();
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
            => Deliver(bufferWriter, rpcMethodId);

        void Deliver(FastBufferWriter writer, uint rpcMethodId)
        {
            if (!rpcHandlers.TryGetValue(rpcMethodId, out var handler))
                throw new InvalidOperationException($"{__getTypeName()} has no RPC registered with id {rpcMethodId}");
            handler(this, new FastBufferReader(writer.ToArray()), default);
        }
    }

    public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

    // Execute is the newer name of the client stage.
    public enum __RpcExecStage { None = 0, Server = 1, Client = 2, Execute = Client }

    public struct __RpcParams { }
    public struct ServerRpcParams { public ServerRpcReceiveParams Receive; }
    public struct ServerRpcReceiveParams { public ulong SenderClientId; }
    public struct ClientRpcParams { public ClientRpcSendParams Send; }
    public struct ClientRpcSendParams { public IReadOnlyList<ulong> TargetClientIds; }
    public enum RpcDelivery { Reliable }
    public enum SendTo { NotMe }

    // The host runs both sides in place, so methods carrying these attributes are plain calls.
    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership = true; }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public bool RequireOwnership;
        /// <summary>
        /// The target is not stored, unlike Netcode, whose attribute keeps it to choose which peers
        /// run the method.
        /// </summary>
        public RpcAttribute(SendTo target) { }
    }
}
