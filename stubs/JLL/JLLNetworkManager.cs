// Stand-in for JLL.API.JLLNetworkManager: the scan-node value update, kept as state on the manager instead of the item's scan node.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace JLL.API
{
    public class JLLNetworkManager
    {
        public static JLLNetworkManager Instance { get; set; } = new();

        static JLLNetworkManager() { Engine.ResetHooks += () => Instance = new(); }

        // Network object -> value shown on its scan node.
        public readonly Dictionary<NetworkObject, int> ScanNodeValues = new(ReferenceEqualityComparer.Instance);

        public void UpdateScanNodeServerRpc(NetworkObject networkObject, int value) => ScanNodeValues[networkObject] = value;
    }
}
