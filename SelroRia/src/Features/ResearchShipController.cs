/*
 * Persists and replays the state of a research ship. On spawn the server reads the saved state and
 * tells clients to run the explosion event for state 1 or the vanish event for the Broken state.
 * SetShipExploded lets any client write state 1 to the save through the server; it does not invoke
 * ShipExplodedEvent itself.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class ResearchShipController : NetworkBehaviour
    {
        private int ResearchShipState = 0;
        public UnityEvent ShipExplodedEvent;
        public UnityEvent ShipVanishedEvent;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            // Only the server reads the save; clients learn the state through the RPCs below.
            if (!IsServer) { return; }
            ResearchShipState = SelroRiaPlugin.CurrentSave.GetShipState();
            if (ResearchShipState == 1) { ExplodeShipClientRpc(); }
            if (ResearchShipState == SelroRia.ResearchShipState.Broken) { VanishShipClientRpc(); }
        }

        [ClientRpc]
        private void ExplodeShipClientRpc()
        {
            ShipExplodedEvent.Invoke();
        }

        [ClientRpc]
        private void VanishShipClientRpc()
        {
            ShipVanishedEvent.Invoke();
        }

        public void SetShipExploded()
        {
            SetShipExplodedServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void SetShipExplodedServerRpc()
        {
            SelroRiaPlugin.CurrentSave.SetShipState(1);
        }
    }
}
