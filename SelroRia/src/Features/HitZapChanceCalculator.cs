/*
 * Rolls a percentage chance for a zap or a hit on the calling peer and spreads the outcome over
 * the network. CalculateZap and CalculateHit send only the result to a server RPC. On success, the
 * server fires the matching host event, then a client RPC fires the matching client event on every
 * client. A failure goes from FailServerRpc to FailClientRpc, which plays FailClip. Each RPC
 * method runs twice: the first call sends a message, and the registered handler calls it again
 * with the exec stage set so that the body runs.
 */
using System;
using UnityEngine;
using Unity.Netcode;
using DunGen.Adapters;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class HitZapChanceCalculator : NetworkBehaviour
    {
        /// <summary>
        /// A percent from 0 to 100, not a fraction, because CalculateZap divides it by 100. At 25,
        /// a roll below 0.25 succeeds. At 0, no zap ever succeeds, since a roll is never below 0.
        /// </summary>
        public float ZapSuccessChance = 0f;

        /// <summary>
        /// A percent like ZapSuccessChance, read only by CalculateHit.
        /// </summary>
        public float HitSuccessChance = 0f;

        /// <summary>
        /// Optional: FailClientRpc calls it through ?., so a missing source just skips the fail
        /// sound.
        /// </summary>
        public AudioSource AudioSource;
        public AudioClip FailClip;

        /// <summary>
        /// Host events fire only in the server pass of SuccessServerRpc. Client events fire on
        /// every client, the host included, so a host runs both.
        /// </summary>
        public UnityEvent ZapEventHost;
        public UnityEvent ZapEventClient;

        public UnityEvent HitEventHost;
        public UnityEvent HitEventClient;

        public void CalculateZap()
        {
            // Example: with ZapSuccessChance 40, a roll of 0.35 passes (0.35 < 0.4) and 0.62
            // fails. Only the outcome reaches the server, not the roll.
            var zapRoll = UnityEngine.Random.Range(0f, 1f);
            if (zapRoll < (this.ZapSuccessChance / 100))
            {
                // true selects the zap events, while CalculateHit passes false to select the hit
                // events.
                this.SuccessServerRpc(true);
            }
            else
            {
                this.FailServerRpc();
            }
        }

        public void CalculateHit()
        {
            var hitRoll = UnityEngine.Random.Range(0f, 1f);
            if (hitRoll < (this.HitSuccessChance / 100))
            {
                this.SuccessServerRpc(false);
            }
            else
            {
                this.FailServerRpc();
            }
        }

        /// <summary>
        /// RequireOwnership = false lets any client send this RPC, not just the owner of the
        /// object.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void FailServerRpc()
        {
            var networkManager = this.NetworkManager;
            // With no running network manager nothing is sent or run, so a call made before
            // networking starts is dropped silently.
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            // First pass: a locally made call (stage not Server) on a client or host sends an
            // empty message under the ID registered in __initializeRpcs.
            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendServerRpc(4014229628u, default, RpcDelivery.Reliable);
                __endSendServerRpc(ref bufferWriter, 4014229628u, default, RpcDelivery.Reliable);
            }

            // The body runs only in the handler's pass, which set the stage to Server, and only on
            // the server or host. The sender's own first call always ends here.
            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
            {
                return;
            }

            // Clearing the stage marks this pass as consumed, so the FailClientRpc call below
            // starts its own send pass.
            __rpc_exec_stage = __RpcExecStage.None;
            FailClientRpc();
        }

        [ClientRpc]
        private void FailClientRpc()
        {
            var networkManager = this.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            // On the server this sends to the clients. The body then runs on each client when its
            // handler calls back with stage Execute.
            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(3501964888u, default, RpcDelivery.Reliable);
                __endSendClientRpc(ref bufferWriter, 3501964888u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.None;
            // Runs on each client, host included, so every player hears the fail sound, not only
            // the one who rolled.
            this.AudioSource?.PlayOneShot(FailClip);

        }

        [ServerRpc(RequireOwnership = false)]
        private void SuccessServerRpc(bool zap)
        {
            var networkManager = this.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendServerRpc(387141347u, default, RpcDelivery.Reliable);
                // The flag is the only payload, and the handler must read it back in the same
                // order it is written here.
                bufferWriter.WriteValueSafe(in zap);
                __endSendServerRpc(ref bufferWriter, 387141347u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.None;
            if (zap)
            {
                this.ZapEventHost.Invoke();
            }
            else
            {
                this.HitEventHost.Invoke();
            }
            // Sent after the host event, so on the server the host-side event fires before any
            // client-side event.
            SuccessClientRpc(zap);
        }

        [ClientRpc]
        private void SuccessClientRpc(bool zap)
        {
            var networkManager = this.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(1910777067u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in zap);
                __endSendClientRpc(ref bufferWriter, 1910777067u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.None;

            if (zap)
            {
                this.ZapEventClient.Invoke();
            }
            else
            {
                this.HitEventClient.Invoke();
            }
        }

        protected override void __initializeVariables()
        {
            base.__initializeVariables();
        }

        protected override void __initializeRpcs()
        {
            // Each ID must match the one its method sends with, because incoming messages are
            // matched to handlers by that ID.
            __registerRpc(4014229628u, __rpc_handler_4014229628, "FailServerRpc");
            __registerRpc(3501964888u, __rpc_handler_3501964888, "FailClientRpc");
            __registerRpc(387141347u, __rpc_handler_387141347, "SuccessServerRpc");
            __registerRpc(1910777067u, __rpc_handler_1910777067, "SuccessClientRpc");
            base.__initializeRpcs();
        }

        private static void __rpc_handler_4014229628(NetworkBehaviour target, FastBufferReader reader,
            __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            // Stage Server makes the call below skip the send branch and run the body. Resetting
            // it to None afterwards lets later local calls send again.
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((HitZapChanceCalculator)target).FailServerRpc();
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_3501964888(NetworkBehaviour target, FastBufferReader reader,
            __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((HitZapChanceCalculator)target).FailClientRpc();
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_387141347(NetworkBehaviour target, FastBufferReader reader,
            __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            // Reads the single bool that SuccessServerRpc wrote, before the stage is set and the
            // method is called.
            reader.ReadValueSafe(out bool zap, default);
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((HitZapChanceCalculator)target).SuccessServerRpc(zap);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_1910777067(NetworkBehaviour target, FastBufferReader reader,
            __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            reader.ReadValueSafe(out bool zap, default);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((HitZapChanceCalculator)target).SuccessClientRpc(zap);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        protected override string __getTypeName()
        {
            return "HitZapChanceCalculator";
        }
    }
}
