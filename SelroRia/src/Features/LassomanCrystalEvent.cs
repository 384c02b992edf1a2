/*
 * Swaps a pair of enter and leave triggers and starts a networked release event. Enter only
 * changes triggers on the local instance. InitiateLassoEvent goes through the server so that every
 * client turns off both triggers and calls LassomanReleasedEvent on each LassomanObject in its
 * scene.
 */
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class LassomanCrystalEvent : NetworkBehaviour
    {
        public InteractTrigger EnterTrigger;
        public InteractTrigger LeaveTrigger;

        public void Enter()
        {
            EnterTrigger.interactable = false;
            LeaveTrigger.interactable = true;
        }

        public void InitiateLassoEvent()
        {
            InitiateLassoEventServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void InitiateLassoEventServerRpc()
        {
            if (NetworkManager is { IsListening: false }) return;

            InitiateLassoEventClientRpc();
        }

        [ClientRpc]
        private void InitiateLassoEventClientRpc()
        {
            if (NetworkManager is { IsListening: false }) return;

            // Reset escape
            EnterTrigger.interactable = false;
            LeaveTrigger.interactable = false;

            // Makes objects with relevant components invoke their releasing events
            LassomanObject[] objects = FindObjectsOfType<LassomanObject>();
            // The search runs on each client when the RPC arrives, so only objects present at that
            // moment are released.
            foreach (LassomanObject lassomanObject in objects)
            {
                lassomanObject.LassomanReleasedEvent();
            }
        }
    }
}
