/*
 * Decides, each time this object spawns on the network, whether a cache appears. The decision
 * rests on a per-id flag in the plugin's current save. Only the server reads the flag for CacheId
 * and fires SpawnEvent when it is zero. SetCacheSpawned goes through a server RPC, so only the
 * server writes the save, and it writes the flag only if it is still zero.
 */
using Unity.Netcode;
using UnityEngine.Events;

namespace SelroRia.Features;

class CacheSpawner : NetworkBehaviour
{
    /// <summary>
    /// Key into the save's cache flags. Two spawners with the same id share one flag.
    /// </summary>
    public int CacheId = 0;
    public UnityEvent SpawnEvent;

    public override void OnNetworkSpawn()
    {
        // Only the server reads the save here, so SpawnEvent fires once per spawn, on the server,
        // and not on every client.
        if (IsServer)
        {
            AttemptSpawn();
        }
    }

    void AttemptSpawn()
    {
        if (SelroRiaPlugin.CurrentSave.GetCacheSpawned(CacheId) == 0)
        {
            SpawnEvent.Invoke();
        }

    }

    public void SetCacheSpawned()
    {
        SetCacheSpawnedServerRpc();
    }

    [ServerRpc (RequireOwnership = false)]
    private void SetCacheSpawnedServerRpc()
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ServerRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Server && (IsClient || IsHost))
        {
            FastBufferWriter __buffer = __beginSendServerRpc(4257994501u, __rpcParams, RpcDelivery.Reliable);
            __endSendServerRpc(ref __buffer, 4257994501u, __rpcParams, RpcDelivery.Reliable);
        }
        // On a direct call this returns, so the save write below runs only when the handler
        // re-enters with the stage set to Server.
        if (__rpc_exec_stage != __RpcExecStage.Server || (!IsServer && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;

        if (SelroRiaPlugin.CurrentSave.GetCacheSpawned(CacheId) == 0)
        {
            SelroRiaPlugin.CurrentSave.SetCacheSpawned(CacheId);
        }


    }


    protected override void __initializeVariables()
    {

        base.__initializeVariables();
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(4257994501u, __rpc_handler_4257994501, "SetCacheSpawnedServerRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_4257994501(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((CacheSpawner)target).SetCacheSpawnedServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.None;
    }
    protected override string __getTypeName()
    {
        return "CacheSpawner";
    }
}
