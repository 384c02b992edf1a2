// Stand-in for Netcode's NetworkObject: Spawn/Despawn register it with the host and call OnNetworkSpawn/OnNetworkDespawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        NetworkManager spawnedBy;
        ulong id;
        List<NetworkBehaviour> behaviours = new();

        // A copy made by Instantiate keeps these fields but is not the registered object, so it is not spawned.
        public bool IsSpawned => spawnedBy is not null && spawnedBy.SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && ReferenceEquals(o, this);
        public ulong NetworkObjectId => IsSpawned ? id : 0;

        public void Spawn(bool destroyWithScene = false)
        {
            var manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            if (IsSpawned) { Debug.LogError("Object is already spawned"); return; }
            spawnedBy = manager;
            id = ++manager.SpawnManager.lastId;
            manager.SpawnManager.SpawnedObjects[id] = this;
            behaviours = GetComponentsInChildren<NetworkBehaviour>(true).Where(b => ReferenceEquals(b.NetworkObject, this)).ToList();
            foreach (var behaviour in behaviours) behaviour.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) { Debug.LogError("Object is not spawned"); return; }
            Unspawn();
            if (destroy) Destroy(gameObject);
        }

        void Unspawn()
        {
            foreach (var behaviour in behaviours) behaviour.OnNetworkDespawn();
            spawnedBy.SpawnManager.SpawnedObjects.Remove(id);
        }

        // Destroying a spawned object on the server despawns it.
        void OnDestroy()
        {
            if (IsSpawned) Unspawn();
        }
    }
}
