/*
 * A grid button puzzle piece: a player's press asks the server to toggle this button, and the
 * server then toggles each listed neighbour, tells every client to animate the change, and asks
 * the controller to recheck the grid.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class CrossButton : NetworkBehaviour
    {
        public CrossButtonPuzzleController Controller;

        public List<CrossButton> SurroundingButtons;

        public Animator ButtonAnimator;

        public AudioSource AudioSource;
        public AudioClip Press;
        public AudioClip Unpress;

        public InteractTrigger InteractTrigger;

        /// <summary>
        /// The server flips this value in the RPC; clients only see it changed when the finished
        /// puzzle sets every button to true.
        /// </summary>
        public bool Pressed = false;

        public void FlipButton(bool playerSwitch)
        {
            FlipButtonServerRpc(playerSwitch);
        }

        [ServerRpc(RequireOwnership = false)]
        private void FlipButtonServerRpc(bool playerSwitch)
        {
            if (Pressed)
                Pressed = false;
            else
                Pressed = true;

            FlipButtonVisualsClientRpc(Pressed, playerSwitch);

            // If the player pressed the button, also flip adjacent buttons
            if (playerSwitch)
            {
                // Neighbours get playerSwitch false, so they do not flip their own neighbours in
                // turn and make no sound.
                foreach (CrossButton button in SurroundingButtons)
                {
                    button.FlipButton(false);
                }
            }

            // Runs once per flip, so one press queues a delayed check for this button and one for
            // each neighbour.
            Controller.StartCheckDelay();
        }

        [ClientRpc]
        private void FlipButtonVisualsClientRpc(bool pressed, bool byPlayer)
        {
            ButtonAnimator.SetBool("pressed", pressed);

            // Flips from neighbours or setup only animate.
            if (!byPlayer)
                return;

            if (pressed)
                AudioSource.PlayOneShot(Press);
            else
                AudioSource.PlayOneShot(Unpress);
        }
    }
}
