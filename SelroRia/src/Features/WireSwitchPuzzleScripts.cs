/*
 * Runs a switch-board puzzle that is solved when every button in buttons is pressed. Five seconds
 * after Awake, the server links each middle button to a random available button, so a player press
 * also flips the pressed button's OtherWeirdButton and ExtraButton. Flips are toggled on the
 * server and mirrored to clients as animation and sound. After each flip the board checks 0.1 s
 * later whether all buttons are pressed. The first success invokes CompleteEvent and plays the
 * completion effects everywhere. SetPuzzleState forces the board into a given state, and
 * AltCompletePuzzle completes it without checking the buttons.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;
using System.Collections.Generic;
using System;
using Object = UnityEngine.Object;
using System.Linq;
using TMPro;

namespace SelroRia.Features
{
    class WeirdPuzzleSwitchBoard : NetworkBehaviour
    {
        [Header("Main puzzle")]
        public List<WeirdPuzzleSwitchButton> buttons;
        public List<WeirdPuzzleSwitchButton> middleButtons;
        /// <summary>
        /// Link candidates; each must have OtherWeirdButton assigned, because the linking loop
        /// reads that button's ExtraButton.
        /// </summary>
        public List<WeirdPuzzleSwitchButton> availableButtons;
        public bool Completed = false;
        public bool EnabledOnStart = true;
        public bool Started = false;

        public AudioSource BoardAudioSource;
        public AudioSource SecondaryAudioSource;

        public AudioClip SecondaryAudioClip;
        public AudioClip BoardCompleteAudioClip;
        public Animator Animator;
        public ParticleSystem ParticleSystem;

        public UnityEvent CompleteEvent;

        [Header("Event stuff")]
        public ParticleSystem SprayParticles;
        public AudioSource SprayAudio;
        public AudioClip SprayAudioClip;

        void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5f);
            InitialisePuzzle();
        }

        void InitialisePuzzle()
        {
            InitialisePuzzleServerRpc();
        }

        [ServerRpc]
        private void InitialisePuzzleServerRpc()
        {
            // Holds indices already linked, so no available button gets two middle buttons.
            List<int> usedIndices = new List<int>();
            foreach (WeirdPuzzleSwitchButton button in middleButtons)
            {
                bool linked = false;
                while (!linked)
                {
                    // Requires enough candidates that are unused and whose OtherWeirdButton has no
                    // ExtraButton; if there are more middle buttons than such candidates, the loop
                    // never ends.
                    int partnerIndex = UnityEngine.Random.Range(0, availableButtons.Count);
                    if (!usedIndices.Contains(partnerIndex) && availableButtons[partnerIndex].OtherWeirdButton.ExtraButton == null)
                    {
                        usedIndices.Add(partnerIndex);
                        // Two-way link: a player flip of the available button now also flips this
                        // middle button, and a player flip of the middle button flips the
                        // available one.
                        availableButtons[partnerIndex].ExtraButton = button;
                        button.OtherWeirdButton = availableButtons[partnerIndex];
                        linked = true;
                    }
                }
            }

            if (EnabledOnStart) { Started = true; }
            DisablePanelOnStartClientRpc();
        }

        [ClientRpc]
        void DisablePanelOnStartClientRpc()
        {
            foreach (WeirdPuzzleSwitchButton button in buttons)
            {
                // With EnabledOnStart false, every button starts non-interactable;
                // SetPuzzleState(false, ...) is the shown path that turns them back on.
                if (!EnabledOnStart) { button.InteractTrigger.interactable = false; }
            }
        }

        public void CheckPuzzleDelay()
        { 
            // The check runs 0.1 s later rather than at once, giving the linked flips from the
            // same press time to apply first.
            StartCoroutine(CheckDelay());
        }

        IEnumerator CheckDelay()
        {
            yield return new WaitForSeconds(0.1f);
            CheckCombination();
        }

        void CheckCombination()
        {
            // Starts true and is cleared by any unpressed button, so an empty buttons list counts
            // as solved.
            bool allPressed = true;

            Started = true;
            foreach (WeirdPuzzleSwitchButton button in buttons)
            {
                if (!button.Pressed)
                {
                    allPressed = false;
                }
            }

            if (allPressed)
            {
                CompletePuzzle();
            }
        }

        void CompletePuzzle()
        {
            // Makes completion one-shot: a check runs for each flipped button, so a single press
            // can reach this point several times.
            if (!Completed)
            {
                Completed = true;
                CompleteEvent.Invoke();
                CompletedPuzzleClientRpc();
            }
        }

        [ClientRpc]
        void CompletedPuzzleClientRpc()
        {
            // Each effect is skipped when its field is null; BoardAudioSource plays both the
            // completion clip and the spray clip.
            BoardAudioSource?.PlayOneShot(BoardCompleteAudioClip);
            SecondaryAudioSource?.PlayOneShot(SecondaryAudioClip);
            Animator?.SetTrigger("play");
            ParticleSystem?.Play();
            SprayAudio?.Play();
            BoardAudioSource?.PlayOneShot(SprayAudioClip);
            SprayParticles?.Play();

            foreach (WeirdPuzzleSwitchButton button in buttons)
            {
                button.InteractTrigger.interactable = false;
                // Pressed is only tracked on the server; clients update visuals and
                // interactability only.
                if (IsServer) button.Pressed = true;
                button.ButtonAnimator.SetBool("enabled", true);
            }
        }

        /// <summary>
        /// Forces the board to a given state on the server and syncs the visuals; unlike
        /// CompletePuzzle, it never invokes CompleteEvent or runs a combination check.
        /// </summary>
        public void SetPuzzleState(bool completed, bool sprayEnabled)
        {
            Completed = completed;
            Started =  true;
            foreach (WeirdPuzzleSwitchButton button in buttons)
            {
                button.Pressed = completed;
            }
            SetPuzzleStateClientRpc(completed, sprayEnabled);
        }

        [ClientRpc]
        void SetPuzzleStateClientRpc(bool completed, bool sprayEnabled)
        {
            foreach (WeirdPuzzleSwitchButton button in buttons)
            {
                button.ButtonAnimator.SetBool("enabled", completed);
                // An unsolved restore re-enables every button, including boards that started with
                // EnabledOnStart false.
                if (completed) button.InteractTrigger.interactable = false;
                else button.InteractTrigger.interactable = true;
            }

            // Spray effects play only for a completed board with spray enabled; every other
            // combination stops them.
            if (completed && sprayEnabled)
            {
                SprayAudio?.Play();
                BoardAudioSource?.PlayOneShot(SprayAudioClip);
                SprayParticles?.Play();
            }
            else
            {
                SprayAudio?.Stop();
                SprayParticles?.Stop();
            }
        }

        /// <summary>
        /// Completes regardless of button states; the Completed guard still prevents a second
        /// CompleteEvent.
        /// </summary>
        public void AltCompletePuzzle()
        {
            CompletePuzzle();
        }
    }

    class WeirdPuzzleSwitchButton : NetworkBehaviour
    {
        public WeirdPuzzleSwitchBoard Controller;
        /// <summary>
        /// These buttons are flipped along with this one on a player press; linking sets
        /// ExtraButton on available buttons and OtherWeirdButton on middle buttons.
        /// </summary>
        public WeirdPuzzleSwitchButton OtherWeirdButton;
        public WeirdPuzzleSwitchButton ExtraButton;

        public Animator ButtonAnimator;
        public AudioSource AudioSource;
        public AudioClip Press;
        public AudioClip Unpress;
        public bool Pressed = false;

        public InteractTrigger InteractTrigger;

        public void FlipButton(bool playerSwitch)
        {
            FlipButtonServerRpc(playerSwitch);
        }

        /// <summary>
        /// RequireOwnership = false lets any client send a flip, not only the button's owner.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void FlipButtonServerRpc(bool playerSwitch)
        {
            if (Pressed) Pressed = false;
            else Pressed = true;

            FlipButtonVisualsClientRpc(Pressed, playerSwitch);

            // Only player presses spread; linked flips pass false, so a chain stops after one hop.
            // For example, pressing A flips A, A's OtherWeirdButton and A's ExtraButton, but not
            // their partners.
            if (playerSwitch)
            {
                if (OtherWeirdButton != null)
                {
                    OtherWeirdButton.FlipButton(false);
                }
                if (ExtraButton != null) 
                {
                    ExtraButton.FlipButton(false);
                }
            }
            // Runs for every flipped button, so one player press schedules up to three checks.
            Controller.CheckPuzzleDelay();
        }

        [ClientRpc]
        void FlipButtonVisualsClientRpc(bool pressed, bool byPlayer)
        {
            ButtonAnimator.SetBool("enabled", pressed);
            // Linked flips animate silently, and only the button the player pressed plays a sound.
            if (!byPlayer) { return; }
            if (pressed) AudioSource.PlayOneShot(Press);
            else AudioSource.PlayOneShot(Unpress);
        }

    }

}
