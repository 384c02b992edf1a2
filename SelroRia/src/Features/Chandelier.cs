/*
 * Models a switchable chandelier in a puzzle. Any client's interaction asks the server to toggle
 * it. The server flips IsOn and broadcasts the new state to every client for light, animation and
 * sound. It then records the state in the controller's ChandeliersEnabled at this Id and asks the
 * controller to check the answer. SetChandelierStateServer lets server code set the state directly
 * without touching the controller.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features;

class Chandelier : NetworkBehaviour
{
    public DinerPuzzleController Controller;
    /// <summary>
    /// Index into Controller.ChandeliersEnabled, so each chandelier in one puzzle needs its own Id.
    /// </summary>
    public int Id;
    public Animator Animator;
    public Light Light;
    public AudioSource AudioSource;
    public AudioClip OnClip;
    public AudioClip OffClip;
    public AudioClip Flicker;
    public InteractTrigger Trigger;
    /// <summary>
    /// Toggled on the server. The ClientRpc updates visuals but not this field on clients.
    /// </summary>
    public bool IsOn = false;

    public void FlickSwitch()
    {
        FlickSwitchServerRpc();

    }

    [ServerRpc (RequireOwnership = false)]
    void FlickSwitchServerRpc()
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ServerRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Server && (IsClient || IsHost))
        {
            FastBufferWriter __buffer = __beginSendServerRpc(2412844871u, __rpcParams, RpcDelivery.Reliable);
            __endSendServerRpc(ref __buffer, 2412844871u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || (!IsServer && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;
        // The order is flip, broadcast, then store before CheckAnswerServer, so the check sees
        // this chandelier's new state.
        IsOn = !IsOn;
        SetChandelierStateClientRpc(IsOn);
        Controller.ChandeliersEnabled[Id] = IsOn;
        Controller.CheckAnswerServer();

    }

    /// <summary>
    /// Must run on the server. On a client the ClientRpc neither sends nor plays, so only the local
    /// IsOn changes. Unlike a flick, it leaves ChandeliersEnabled and the answer check untouched.
    /// </summary>
    public void SetChandelierStateServer(bool state)
    {
        IsOn = state;
        SetChandelierStateClientRpc(state);
    }

    [ClientRpc]
    void SetChandelierStateClientRpc(bool state)
    {
        if (this.NetworkManager == null || !this.NetworkManager.IsListening)
        {
            return;
        }

        ClientRpcParams __rpcParams = default;
        if (__rpc_exec_stage != __RpcExecStage.Client && (IsServer || IsHost))
        {
            FastBufferWriter __buffer = __beginSendClientRpc(2398563040u, __rpcParams, RpcDelivery.Reliable);
            __buffer.WriteValueSafe(in state, default(FastBufferWriter.ForPrimitives));
            __endSendClientRpc(ref __buffer, 2398563040u, __rpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Client || (!IsClient && !IsHost))
        {
            return;
        }
        __rpc_exec_stage = __RpcExecStage.None;

        // Light, animator bool and sound follow the state so every client shows the same result:
        // OnClip for true, OffClip for false.
        Light.enabled = state;
        Animator.SetBool("enabled", state);

        if (state)
        {
            AudioSource.PlayOneShot(OnClip);
        } else
        {
            AudioSource.PlayOneShot(OffClip);
        }

    }


    protected override void __initializeVariables()

    {

        base.__initializeVariables();
    }

    protected override void __initializeRpcs()
    {
        __registerRpc(2412844871u, __rpc_handler_2412844871, "FlickSwitchServerRpc");
        __registerRpc(2398563040u, __rpc_handler_2398563040, "SetChandelierStateClientRpc");
        base.__initializeRpcs();
    }

    static void __rpc_handler_2412844871(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        target.__rpc_exec_stage = __RpcExecStage.Server;
        ((Chandelier)target).FlickSwitchServerRpc();
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    static void __rpc_handler_2398563040(NetworkBehaviour target, FastBufferReader reader, __RpcParams __rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if ((object)networkManager == null || !networkManager.IsListening)
        {
            return;
        }
        reader.ReadValueSafe(out bool value, default(FastBufferWriter.ForPrimitives));
        target.__rpc_exec_stage = __RpcExecStage.Client;
        ((Chandelier)target).SetChandelierStateClientRpc(value);
        target.__rpc_exec_stage = __RpcExecStage.None;
    }

    protected override string __getTypeName()
    {
        return "Chandelier";
    }
}
