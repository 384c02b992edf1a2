// Stand-in for Netcode's NetworkManager and NetworkSpawnManager: this process is the host (server and client 0).
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        static NetworkManager() { Engine.ResetHooks += () => Singleton = null; }

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new();

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        // Starts this process as server and client 0, then spawns the NetworkObjects already in the scene.
        public bool StartHost()
        {
            if (IsListening) return false;
            Singleton = this;
            IsServer = IsHost = IsClient = IsListening = true;
            foreach (var networkObject in FindObjectsOfType<NetworkObject>())
                if (networkObject != null && !networkObject.IsSpawned) networkObject.Spawn();
            return true;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        internal ulong lastId;
    }
}
