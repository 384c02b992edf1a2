/*
 * Runs a timing puzzle in which a lit LED steps along a row of lights, and a player must crank
 * while it sits on a randomly chosen target LED. The server owns all puzzle state.
 * StartCrankPuzzle starts the puzzle through a ServerRpc, then Update advances the lit LED on a
 * random interval. Each step is pushed to clients by UpdateLightClientRpc, which repaints the
 * lights. Crank asks the server to judge the current position: hits count toward
 * RequiredCrankAmount and pick a new target, and clients play the matching animation and sound.
 * ForceFinish ends a started puzzle without cranking, and both finish paths fire the host event on
 * the server and the client event on every client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using DunGen;
using UnityEngine;
using UnityEngine.AI;
using BepInEx.Configuration;
using SelroRia.Features;
using Unity.Netcode;
using GameNetcodeStuff;
using LethalLevelLoader;
using System.Diagnostics;
using System.Timers;
using Debug = UnityEngine.Debug;
using Unity.Netcode.Components;
using UnityEngine.Events;
using System.Linq;
using Random = UnityEngine.Random;

namespace SelroRia.Features
{
    internal class PullCrank : NetworkBehaviour
    {
        /// <summary>
        /// Index into Lights of the target LED, chosen by SetNextLight; only the server assigns it,
        /// so client copies keep their default.
        /// </summary>
        private int CorrectLight = 0;
        private int CurrentLight = 0;

        /// <summary>
        /// Number of correct cranks needed; misses never lower the count, so with 3 the puzzle ends
        /// on the third hit however many misses came between.
        /// </summary>
        public int RequiredCrankAmount = 3;

        /// <summary>
        /// Bounds in seconds for the delay between LED steps; a fresh value is rolled at the start
        /// and after every non-final hit.
        /// </summary>
        public float MinMoveSpeed = 0.2f;
        public float MaxMoveSpeed = 0.5f;

        public Animator CrankAnimator;

        public List<MeshRenderer> Lights;

        /// <summary>
        /// CLed and CLedOff paint the target LED, NLed and NLedOff every other LED; the variant
        /// without Off marks the LED the moving light is on.
        /// </summary>
        public Material NLed;
        public Material NLedOff;
        public Material CLed;
        public Material CLedOff;

        public AudioSource Audiosource;
        public AudioSource AudiosourceLoop;
        public AudioClip CrankFailClip;
        public AudioClip CrankSuccessClip;
        public AudioClip CrankFinishClip;
        public AudioClip QuietBeep;

        public InteractTrigger Trigger;

        private bool Started = false;

        /// <summary>
        /// Set on the server when the puzzle ends and on clients by the finish RPCs; on the server
        /// it stops Update and blocks further cranks and forced finishes.
        /// </summary>
        private bool Finished = false;

        private int CrankAmount = 0;

        private float MoveTimer = 0;
        private float MoveSpeed;

        public UnityEvent FinishHostEvent;
        public UnityEvent FinishClientEvent;

        private void Awake()
        {
            // The trigger stays unusable until the first light update reaches this client.
            Trigger.interactable = false;
            return;
        }

        public void StartCrankPuzzle()
        {
            StartCrankServerRpc();
            return;
        }

        private void Update()
        {
            // Only the host's copy moves the light; clients just mirror what the RPC sends.
            if (!IsServer || !Started || Finished)
                return;

            if (MoveTimer < MoveSpeed)
                MoveTimer += Time.deltaTime;
            else
            {
                // Reset to 0 rather than keeping the overshoot, so each step lasts at least
                // MoveSpeed seconds plus part of a frame.
                MoveTimer = 0;
                // After the last LED the light wraps back to the first.
                if (CurrentLight < Lights.Count - 1)
                    CurrentLight += 1;
                else
                    CurrentLight = 0;

                UpdateLightClientRpc(CorrectLight, CurrentLight);
            }
        }

        [ServerRpc(RequireOwnership=false)]
        private void StartCrankServerRpc()
        {
            // Repeated start requests from any client are ignored, so the target is not re-rolled
            // mid-puzzle.
            if (Started)
                return;

            Started = true;
            SetNextLight();
            return;
        }

        private void SetNextLight()
        {
            // The int overload excludes the upper bound, so the target is always a valid index;
            // the float overload for MoveSpeed includes both bounds.
            CorrectLight = UnityEngine.Random.Range(0, Lights.Count);
            MoveSpeed = UnityEngine.Random.Range(MinMoveSpeed, MaxMoveSpeed);
            UpdateLightClientRpc(CorrectLight, CurrentLight);
        }

        [ClientRpc]
        private void UpdateLightClientRpc(int correctLight, int currentLight)
        {
            if (!AudiosourceLoop.isPlaying)
                AudiosourceLoop.Play();

            Audiosource.PlayOneShot(QuietBeep);

            // Every light step makes the trigger usable again on each client.
            Trigger.interactable = true;
            for (int i = 0; i < Lights.Count; i++)
            {
                // With correctLight 2 and currentLight 2, LED 2 gets CLed and all others NLedOff;
                // when the light moves to 3, LED 2 shows CLedOff and LED 3 shows NLed.
                if (i == correctLight)
                {
                    if (i == currentLight)
                    { 
                        Lights[i].material = CLed;
                    }
                    else
                    {
                        Lights[i].material = CLedOff;
                    }
                }
                else
                {
                    if (i == currentLight)
                    {
                        Lights[i].material = NLed;  
                    }
                    else
                    {
                        Lights[i].material = NLedOff;
                    }
                }
            }
        }

        public void Crank()
        {
            CrankServerRpc();
        }

        [ServerRpc (RequireOwnership = false)]
        private void CrankServerRpc() 
        {
            if (Finished)
                return;

            bool CorrectLightBool = false;
            bool Finish = false;

            // Judged against the server's position when the RPC arrives, not what the cranking
            // client saw.
            if (CurrentLight == CorrectLight)
                CorrectLightBool = true;

            if (CorrectLightBool)
            {
                CrankAmount += 1;

                // On the finishing hit no new target is set, so the lights stay as last drawn
                // until the client RPC turns them all off.
                if (CrankAmount >= RequiredCrankAmount)
                {
                    Finish = true;
                    FinishHostEvent.Invoke();
                    Finished = true;
                }
                else
                    SetNextLight();
            }
            // Sent for hits and misses alike so every client plays the feedback.
            CrankClientRpc(CorrectLightBool, Finish);
        }

        [ClientRpc]
        private void CrankClientRpc(bool success, bool finished)
        {
            // Locks the trigger for one second after each crank; the coroutine unlocks it unless
            // Finished is set on this client.
            Trigger.interactable = false;
            StartCoroutine(CrankTriggerCoroutine());
            if (success)
            {
                if(finished)
                {
                    Finished = true;
                    CrankAnimator.SetTrigger("finish");
                    Audiosource.PlayOneShot(CrankFinishClip);
                    Trigger.interactable = false;
                    AudiosourceLoop.Stop();
                    FinishClientEvent.Invoke();
                    foreach (var light in Lights)
                    {
                        light.material = NLedOff;
                    }
                }
                else
                {
                    CrankAnimator.SetTrigger("success");
                    Audiosource.PlayOneShot(CrankSuccessClip);
                }
            }
            else
            {
                CrankAnimator.SetTrigger("fail");
                Audiosource.PlayOneShot(CrankFailClip);
            }
        }

        private IEnumerator CrankTriggerCoroutine()
        {
            yield return new WaitForSeconds(1);
            if(!Finished)
                Trigger.interactable = true;
        }

        public void ForceFinish()
        {
            ForceFinishServerRpc();
        }

        [ServerRpc (RequireOwnership = false)]
        private void ForceFinishServerRpc()
        {
            // A puzzle that never started cannot be forced, and the Finished check keeps the host
            // event from firing twice.
            if (!Started || Finished)
                return;

            FinishHostEvent.Invoke();
            Finished = true;

            ForceFinishClientRpc();
        }

        [ClientRpc]
        private void ForceFinishClientRpc()
        {
            AudiosourceLoop.Stop();
            FinishClientEvent.Invoke();
            Finished = true;
            CrankAnimator.SetTrigger("finish");
            Audiosource.PlayOneShot(CrankFinishClip);
            Trigger.interactable = false;
            foreach (var light in Lights)
            {
                light.material = NLedOff;
            }
        }
    }
}
