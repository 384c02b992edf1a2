/*
 * Keeps a fabrication door whose open state is saved. Each instance, on spawn, tells the server it
 * has loaded, and a coroutine waits until that count reaches the connected player count. One
 * second later the server reads the saved state and, if it is 1, opens the door on all clients.
 * UnlockDoor goes through the server, which opens the door only from state 0, writes the save and
 * plays the opening everywhere.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features {

    internal class FabricationDoor : NetworkBehaviour
    {
        public Animator DoorAnimator;
        public AudioSource DoorSfx;
        public AudioClip DoorOpenSfx;
        public AudioClip KeyUseSfx;
        public InteractTrigger Trigger;

        private int DoorState = 0;
        /// <summary>
        /// Incremented on the server, once per NotifyServerRpc.
        /// </summary>
        private int PlayersLoaded = 0;
        public override void OnNetworkSpawn()
        {
            StartCoroutine(WaitForPlayersCoroutine());
            NotifyServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void NotifyServerRpc(ServerRpcParams serverRpcParams = default) {
            PlayersLoaded++;
            // A player who reports after the door was opened gets the open call too.
            if (DoorState == 1)
                OpenDoorClientRpc(new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = [serverRpcParams.Receive.SenderClientId] } });
        }

        private IEnumerator WaitForPlayersCoroutine()
        {
            while (PlayersLoaded < GameNetworkManager.Instance.connectedPlayers)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1);
            if ((IsServer || IsHost) && SelroRiaPlugin.CurrentSave != null)
            {
                DoorState = SelroRiaPlugin.CurrentSave.GetFabricationDoor();
                if (DoorState == 1)
                {
                    OpenDoorClientRpc();
                }
            }
        }
        public void UnlockDoor()
        {
            UnlockDoorServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void UnlockDoorServerRpc()
        {
            // Requiring state 0 makes any unlock request after the first do nothing.
            if (SelroRiaPlugin.CurrentSave != null && DoorState == 0)
            {
                SelroRiaPlugin.CurrentSave.SetFabricationdoorOpen();
                DoorState = 1;
                OpenDoorClientRpc();
            }
        }

        [ClientRpc]
        void OpenDoorClientRpc(ClientRpcParams clientRpcParams = default)
        {
            DoorAnimator.SetTrigger("open");
            DoorSfx.PlayOneShot(KeyUseSfx);
            DoorSfx.PlayOneShot(DoorOpenSfx);
            Trigger.interactable = false;
        }
    }
}
