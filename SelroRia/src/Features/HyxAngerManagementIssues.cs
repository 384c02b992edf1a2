/*
 * Tracks a server-side anger meter and escalates it through three states that show tentacles and
 * play sounds on every client. The meter rises each frame on the server late in the day, and
 * whenever IncreaseAnger is called from any peer. CheckAngerValue compares the meter with
 * AngerLevel1 to AngerLevel3 and sends TriggerAngerEffectClientRpc with each new state number.
 * Five seconds after spawning, each instance hides all tentacles and invokes SpawnEvent. Nothing
 * lowers the state, so each state's effects are sent at most once per spawned object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using DunGen.Adapters;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class HyxAngerManagementIssues : NetworkBehaviour
    {
        /// <summary>
        /// 0 means calm. Only the server raises it, to 1, 2 or 3, and no code lowers it.
        /// </summary>
        int HyxAngeredState = 0;
        /// <summary>
        /// Changed only on the server, by Update and the server RPC. Clients keep it at 0.
        /// </summary>
        float HyxAngerMeter = 0f;

        /// <summary>
        /// Thresholds for the meter, tested in order 1, 2, 3 by CheckAngerValue. Update stops
        /// passive growth at AngerLevel3.
        /// </summary>
        public float AngerLevel1;
        public float AngerLevel2;
        public float AngerLevel3;
        public AudioSource HyxAngerOutsideSfx;
        public AudioSource HyxAngerInsideSfx;
        public AudioClip HyxAngerOutside1;
        public AudioClip HyxAngerOutside2;
        public AudioClip HyxAngerOutside3;
        public AudioClip HyxAngerInside1;
        public AudioClip HyxAngerInside2;
        public AudioClip HyxAngerInside3;
        /// <summary>
        /// TriggerAngerEffectClientRpc indexes this list up to 12, so it needs at least 13 entries.
        /// </summary>
        public List<GameObject> Tentacles;
        public List<Animator> OutsideTentacles;
        public List<Animator> OutsideTentacles2;
        public UnityEvent AngerEvent;
        public UnityEvent SpawnEvent;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Runs on the server and on clients alike, since OnNetworkSpawn has no role check.
            StartCoroutine(DelayCoroutine());
        }

        void Update()
        {
            // Only the server accumulates passive anger. Clients learn of state changes only
            // through the client RPC.
            if (!IsServer) return;

            // The fraction of the day elapsed. Example: currentDayTime 900 of totalTime 1000 gives
            // 0.9, inside the window. Anything at 0.96 or later adds nothing.
            float time = TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime;
            if (time < .96f && time > .8f)
            {
                // Grows 0.08 per second, for example 0.8 over ten seconds, and stops once it
                // reaches AngerLevel3. Increases through the RPC are not capped.
                if (HyxAngerMeter < AngerLevel3)
                    HyxAngerMeter += .08f * Time.deltaTime;
                // Runs every frame in the window, so a meter past several thresholds climbs one
                // state per frame.
                CheckAngerValue();
            }
        }

        private IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5);
            // Hides every tentacle before SpawnEvent fires. The false argument means inactive.
            CalmYourShit(false);
            SpawnEvent.Invoke();
        }

        private void CalmYourShit(bool unCalm)
        {
            foreach (var Tentacle in Tentacles)
            {
                Tentacle.SetActive(unCalm);
            }
        }

        /// <summary>
        /// The increase always goes through the server RPC, so any peer may call this.
        /// </summary>
        public void IncreaseAnger(float AngerValue) => IncreaseHyxAngerMeterServerRpc(AngerValue);

        [ServerRpc(RequireOwnership = false)]
        private void IncreaseHyxAngerMeterServerRpc(float AngerValue)
        {
            var networkManager = this.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendServerRpc(2463562447u, default, RpcDelivery.Reliable);
                bufferWriter.WriteValueSafe(in AngerValue);
                __endSendServerRpc(ref bufferWriter, 2463562447u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.None;
            // A negative value lowers the meter but never the state.
            HyxAngerMeter += AngerValue;
            CheckAngerValue();
        }

        private void CheckAngerValue()
        {
            // Each branch returns after sending, so there is at most one state change per call.
            // Example: with levels 1, 2 and 3, a jump from 0 to 2.5 gives state 1 now and state 2
            // on the next check.
            if (HyxAngerMeter > AngerLevel1 && HyxAngeredState < 1)
            {
                HyxAngeredState = 1;
                TriggerAngerEffectClientRpc(HyxAngeredState);
                return;
            }

            if (HyxAngerMeter > AngerLevel2 && HyxAngeredState < 2)
            {
                HyxAngeredState = 2;
                TriggerAngerEffectClientRpc(HyxAngeredState);
                return;
            }

            if (HyxAngerMeter > AngerLevel3 && HyxAngeredState < 3)
            {
                HyxAngeredState = 3;
                TriggerAngerEffectClientRpc(HyxAngeredState);
            }
        }

        [ClientRpc]
        private void TriggerAngerEffectClientRpc(int HyxAngeredState)
        {
            var networkManager = this.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute && (networkManager.IsServer || networkManager.IsHost))
            {
                FastBufferWriter bufferWriter = __beginSendClientRpc(2233233339u, default, RpcDelivery.Reliable);
                // Bit-packed here, so the handler must read it with ByteUnpacker rather than a
                // plain read.
                BytePacker.WriteValueBitPacked(bufferWriter, HyxAngeredState);
                __endSendClientRpc(ref bufferWriter, 2233233339u, default, RpcDelivery.Reliable);
            }

            if (__rpc_exec_stage != __RpcExecStage.Execute || (!networkManager.IsClient && !networkManager.IsHost))
            {
                return;
            }

            __rpc_exec_stage = __RpcExecStage.None;
            // Fires on every client for each new state, before the state-specific effects.
            AngerEvent.Invoke();
            switch (HyxAngeredState)
            {
                case 1:
                    Tentacles[0].SetActive(true);
                    HyxAngerOutsideSfx.PlayOneShot(HyxAngerOutside1);
                    HyxAngerInsideSfx.PlayOneShot(HyxAngerInside1);
                    foreach (var Tentacle in OutsideTentacles)
                    {
                        Tentacle.SetTrigger("start");
                    }
                    break;
                case 2:
                    // Adds three more tentacles by fixed index, and the state-1 tentacle stays
                    // active.
                    Tentacles[12].SetActive(true);
                    Tentacles[6].SetActive(true);
                    Tentacles[3].SetActive(true);
                    HyxAngerOutsideSfx.PlayOneShot(HyxAngerOutside2);
                    HyxAngerInsideSfx.PlayOneShot(HyxAngerInside2);
                    foreach (var Tentacle in OutsideTentacles2)
                    {
                        Tentacle.SetTrigger("start");
                    }
                    break;
                case 3:
                    HyxAngerOutsideSfx.PlayOneShot(HyxAngerOutside3);
                    HyxAngerInsideSfx.PlayOneShot(HyxAngerInside3);
                    // State 3 shows every tentacle in the list, not just the indexed ones.
                    CalmYourShit(true);
                    break;
            }
        }

        protected override void __initializeVariables()
        {
            base.__initializeVariables();
        }

        protected override void __initializeRpcs()
        {
            // These IDs must match the ones the two RPC methods send with.
            __registerRpc(2463562447u, __rpc_handler_2463562447, "IncreaseHyxAngerMeterServerRpc");
            __registerRpc(2233233339u, __rpc_handler_2233233339, "TriggerAngerEffectClientRpc");
            base.__initializeRpcs();
        }

        private static void __rpc_handler_2463562447(NetworkBehaviour target, FastBufferReader reader,
            __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            reader.ReadValueSafe(out float anger, default);
            // Stage Server makes the call below run the body instead of sending again.
            target.__rpc_exec_stage = __RpcExecStage.Server;
            ((HyxAngerManagementIssues)target).IncreaseHyxAngerMeterServerRpc(anger);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        private static void __rpc_handler_2233233339(NetworkBehaviour target, FastBufferReader reader,
            __RpcParams rpcParams)
        {
            var networkManager = target.NetworkManager;
            if ((object)networkManager == null || !networkManager.IsListening)
            {
                return;
            }

            ByteUnpacker.ReadValueBitPacked(reader, out int angeredState);
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((HyxAngerManagementIssues)target).TriggerAngerEffectClientRpc(angeredState);
            target.__rpc_exec_stage = __RpcExecStage.None;
        }

        protected override string __getTypeName()
        {
            return "HyxAngerManagementIssues";
        }
    }
}
