using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    /// <summary>
    /// Server picks which knobs are faulty, then clients mark them; the button checks a cached
    /// result, so CheckKnobsServerRpc must run after knob changes before a press means anything.
    /// </summary>
    internal class KnobsPuzzleController : NetworkBehaviour
    {
        public List<FaultyKnob> Knobs;

        // TOO MANY FAULTY KNOBS AND IT BECOMES IMPOSSIBLE TO OPTIMALLY FIND THE SOLUTION!!!!!
        // TWO OR THREE IS IDEALLY BEST (TWO IS A MORE NORMAL AMOUNT)
        public int FaultyAmount;

        // Runtime Variables
        public Animator ButtonAnimator;

        public ParticleSystem SuccessParticles;
        public ParticleSystem KillParticles;

        public AudioSource KnobsPuzzleSfx;
        public AudioSource ElectricitySfx;
        public AudioClip KillClip;
        public AudioClip VictoryClip;

        public UnityEvent PuzzleSolveEvent;

        public InteractTrigger ButtonTrigger;

        // Run this sequence to make sure the network objects have managed to sync by the time the game actually runs this script
        private void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        // Need to sync server and client timers
        private IEnumerator DelayCoroutine()
        {
            // There is likely a better way to do this but it just needs a tiny bit more time to properly load everything, expecially after constant reloading
            yield return new WaitForSeconds(5f);

            // Runs five seconds after Awake so the server RPC fires once objects have spawned.
            InitialisePuzzle();
        }

        // Function for calling the PRC
        private void InitialisePuzzle()
        {
            InitialisePuzzleServerRpc();
        }

        // Sets the faulty knobs to be used for the puzzle
        [ServerRpc]
        private void InitialisePuzzleServerRpc()
        {
            // Skips the call when the network is not running, so nothing is sent during shutdown.
            if (NetworkManager is { IsListening: false }) return;

            // Unfilled entries start at 0, but Take(i) only looks at filled slots, so index 0 can
            // still be chosen first.
            int[] knobIndexes = new int[FaultyAmount];
            for (int i = 0; i < FaultyAmount; i++)
            {
                // Redraws until the index is not among the ones already chosen, so each faulty
                // knob is distinct. FaultyAmount above Knobs.Count makes this loop forever.
                int index = Random.Range(0, Knobs.Count);

                while (knobIndexes.Take(i).Contains(index)) {
                    index = Random.Range(0, Knobs.Count);
                }

                knobIndexes[i] = index;
                // Each pick is sent as its own ClientRpc, so with FaultyAmount 2 clients receive
                // two calls.
                SetKnobFaultyClientRpc(index);
            }
        }

        // Synchronises the puzzle to make sure all the chosen knobs are the same for all clients
        [ClientRpc]
        private void SetKnobFaultyClientRpc(int knob)
        {
            if (NetworkManager is { IsListening: false }) return;

            Knobs[knob].Faulty = true;
        }

        // Triggered when a player presses the button, shocks them if the knobs are wrong
        public void PressButton(PlayerControllerB player)
        {
            if (!AllKnobsCorrect)
            {
                // Damage is applied locally on the pressing client using its own cached
                // AllKnobsCorrect, before the server decides the result.
                player.DamagePlayer(40, true, true, CauseOfDeath.Electrocution, 3, false, default(Vector3));
            }
            PressButtonServerRpc(false);
        }

        // Client button press
        [ServerRpc(RequireOwnership = false)]
        private void PressButtonServerRpc(bool force)
        {
            if (NetworkManager is { IsListening: false }) return;

            if(force)
            {
                PuzzleSolveEvent.Invoke();
                PressButtonClientRpc(true);
            }
            else
            {
                // Reads the host's cached AllKnobsCorrect, which is set only by
                // CheckKnobsClientRpc; it stays false until a check has run.
                if (AllKnobsCorrect)
                {
                    PuzzleSolveEvent.Invoke();
                }
                // On success the clients disable every knob and the button, so the puzzle can be
                // solved only once per instance.
                PressButtonClientRpc(AllKnobsCorrect);
            }
        }

        // Determines if the ending even happens AFTER the knobs were checked (and if they are correct
        [ClientRpc]
        private void PressButtonClientRpc(bool correct)
        {
            if (NetworkManager is { IsListening: false }) return;

            if(!correct)
            {
                ElectricitySfx.PlayOneShot(KillClip);
                KillParticles.Play();
            }
            else
            {
                ElectricitySfx.PlayOneShot(VictoryClip);
                SuccessParticles.Play();

                foreach (FaultyKnob knob in Knobs)
                {
                    knob.KnobTrigger.interactable = false;
                }
                ButtonTrigger.interactable = false;
            }
            ButtonAnimator.SetTrigger("press");
        }

        // Determines if the positions of the knobs are correct for a given individual client
        private bool AllKnobsCorrect;
        [ServerRpc(RequireOwnership = false)]
        public void CheckKnobsServerRpc()
        {
            if (NetworkManager is { IsListening: false }) return;

            bool correct = true;
            foreach (FaultyKnob knob in Knobs)
            {
                // A faulty knob must sit at state 0; every other knob must match its
                // CorrectKnobState. One mismatch stops the scan.
                if((knob.Faulty && knob.KnobState != 0) || (!knob.Faulty && knob.KnobState != knob.CorrectKnobState))
                {
                    correct = false;
                    break;
                }
            }

            CheckKnobsClientRpc(correct);
        }

        // Sets the variable correctly for all clients
        [ClientRpc]
        private void CheckKnobsClientRpc(bool correct)
        {
            if (NetworkManager is { IsListening: false }) return;

            AllKnobsCorrect = correct;
        }

        // Debug
        public void FinishPuzzle()
        {
            // Force skips the knob check, so the solve event and success effects always play.
            PressButtonServerRpc(true);
        }
    }
}
