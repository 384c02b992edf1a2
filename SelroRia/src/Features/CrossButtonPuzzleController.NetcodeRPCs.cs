/*
 * Sets up and finishes the grid puzzle: five seconds after Awake the server scrambles the board,
 * and after every button flip it waits briefly and checks whether all buttons are pressed. The
 * first check that finds them all pressed, or a call to AltPuzzleCompletion, plays the completion
 * effects on every client, fires the scene event and sets Completed so this happens only once.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal partial class CrossButtonPuzzleController : NetworkBehaviour
    {
        private void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5f);
            InitialisePuzzle();
        }

        private void InitialisePuzzle()
        {
            InitialisePuzzleServerRpc();
        }

        [ServerRpc]
        private void InitialisePuzzleServerRpc()
        {
            List<CrossButton> spareButtons = new List<CrossButton>();
            spareButtons.AddRange(CrossButtons);
            // Integer division, so nine buttons get four random flips and one button gets none.
            int buttonFlips = CrossButtons.Count / 2;
            for (int i = 0; i < buttonFlips; i++)
            {
                // The upper bound is exclusive, so the index is always valid, and removing the
                // chosen button stops it from being picked twice.
                int buttonIndex = Random.Range(0, spareButtons.Count);
                // Setup flips pass false, so each flip toggles only the chosen button and not its
                // neighbours.
                spareButtons[buttonIndex].FlipButton(false);
                spareButtons.RemoveAt(buttonIndex);
            }
            spareButtons.Clear();
        }

        public void StartCheckDelay()
        {
            StartCoroutine(CheckDelayCoroutine());
        }

        public void CheckAllButtons()
        {
            bool allPressed = true;
            foreach (CrossButton button in CrossButtons)
            {
                if (!button.Pressed)
                {
                    allPressed = false;
                    break;
                }
            }

            if (allPressed)
            {
                // Several queued checks can all see a full board, and this flag lets only the
                // first one finish the puzzle.
                if (!Completed)
                {
                    FinishControllerClientRpc();
                    UnityEvent.Invoke();
                    Completed = true;
                }
            }
        }

        IEnumerator CheckDelayCoroutine()
        {
            yield return new WaitForSeconds(0.3f);
            CheckAllButtons();
        }

        [ClientRpc]
        private void FinishControllerClientRpc()
        {
            AudioSource.PlayOneShot(CompletionClip);
            ParticleSystem.Play();
            foreach (CrossButton button in CrossButtons)
            {
                button.InteractTrigger.interactable = false;
                button.ButtonAnimator.SetBool("pressed", true);
                // Forcing every button to pressed and non-interactable keeps the finished board
                // fixed on each client.
                button.Pressed = true;
            }
        }

        /// <summary>
        /// Finishes the puzzle without looking at the buttons, with the same once-only guard.
        /// </summary>
        public void AltPuzzleCompletion()
        {
            if (!Completed)
            {
                FinishControllerClientRpc();
                UnityEvent.Invoke();
                Completed = true;
            }
        }
    }
}
