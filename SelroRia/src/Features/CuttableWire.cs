/*
 * A wire that a player cuts. Every cut disables the wire on all clients. When HasWire is set, the
 * server also has the wire controller turn off the hazard with this wire's id. Otherwise, the
 * cutting player is electrocuted and sparks play.
 */
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class CuttableWire : NetworkBehaviour
    {
        public WirePuzzleController WirePuzzleController;

        public TMP_Text Label;
        public Renderer WireRenderer;
        public Renderer CutWireRenderer;

        public InteractTrigger InteractTrigger;

        public AudioSource AudioSource;
        public AudioClip CutwireClip;
        public AudioClip ElectrocutePlayerClip;
        public ParticleSystem ParticleSystem;

        public int WireHazardId;

        public bool HasWire = false;

        public void CutWire(PlayerControllerB player)
        {
            CutWireServerRpc();
            // The damage is applied on the cutting player's own client, right after the request is
            // sent and not by the server.
            if (!HasWire)
            {
                player.DamagePlayer(90, true, true, CauseOfDeath.Electrocution, 3);
            }
        }

        [ServerRpc(RequireOwnership = false)]
        private void CutWireServerRpc()
        {
            CutWireClientRpc();
            // WireHazardId tells the controller which hazard belongs to this wire.
            if (HasWire)
                WirePuzzleController.CutWireDisableHazardClientRpc(WireHazardId);
        }

        [ClientRpc]
        private void CutWireClientRpc()
        {
            WireRenderer.enabled = false;
            CutWireRenderer.enabled = true;
            // After this, the trigger can no longer be used, so a wire can only be cut once.
            InteractTrigger.interactable = false;

            if (HasWire)
            {
                AudioSource.PlayOneShot(CutwireClip);
            }
            else
            {
                AudioSource.PlayOneShot(ElectrocutePlayerClip);
                ParticleSystem.Play();
            }
        }
    }
}
