/*
 * Runs one networked wall switch for a lights puzzle. A player's FlickSwitch goes to the server,
 * which flips Switch, broadcasts the new value so every client animates and plays the on or off
 * clip, then asks Controller to check the puzzle. SetLightSwitch sets a given value and broadcasts
 * it the same way.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    public class LampSwitch : NetworkBehaviour
    {
        public int Id;
        public LightsPuzzle Controller;

        public Animator Animator;

        public InteractTrigger Trigger;

        public AudioSource Audio;
        public AudioClip OnClip;
        public AudioClip OffClip;

        public bool Switch; // true = up

        // Updates the visual switch on all clients
        public void SetLightSwitch(bool value)
        {
            Switch = value;
            SetLightSwitchClientRpc(value);
        }

        // Sound logic done here for client simplicity
        [ClientRpc]
        private void SetLightSwitchClientRpc(bool value)
        {
            if (NetworkManager is { IsListening: false }) return;

            // Only visuals and sound change here; the Switch field on receiving clients is left as
            // it was.
            Animator.SetBool("flicked", value);
            if (value) Audio.PlayOneShot(OnClip);
            else Audio.PlayOneShot(OffClip);
        }

        // Triggered in-game when the player interacts with lampswitch via f
        public void FlickSwitch()
        {
            FlickSwitchServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void FlickSwitchServerRpc()
        {
            if (NetworkManager is { IsListening: false }) return;

            // Flipping before the broadcast and the check means clients get the new value and
            // CheckValues sees it.
            Switch = !Switch;
            SetLightSwitchClientRpc(Switch);
            Controller.CheckValues();
        }
    }
}
