/*
 * Runs a networked crushing-wall hazard whose progress advances each frame and is stalled by jams
 * that players trigger. StartCompactor reaches the server, which relays it to every peer, and each
 * peer begins in a fixed start-up jam. Each peer's Update then counts jams down locally, ramps
 * travel speed, drives the animator from a 0 to 1 progress value, and finishes when progress time
 * reaches the complete time. The first unjam on the server scales jam and completion times by the
 * number of players in the trigger volume and sends the results to clients. A separate sequence
 * counter opens the emergency doors once it reaches the required count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Collections;
using UnityEngine.Serialization;

namespace SelroRia.Features
{
    internal class Compactor : NetworkBehaviour
    {
        public Animator CompactorAnimator;
        public Animator CompactorEmergencyDoors;

        public ParticleSystem CompactorParticles;
        public AudioSource CompactorMovingSfx;
        public AudioSource CompactorSfx;
        public AudioSource SheetSfx;
        public AudioSource EmergencyDoors;

        public AudioClip CompactorStartClip;
        public AudioClip CompactorJamClip;
        public AudioClip CompactorUnJamClip;
        public AudioClip CompactorFinishClip;
        public AudioClip SheetJamCompactorClip;
        public List<AudioClip> SheetDestroyClips;

        public ParticleSystem SheetBreakParticles;
        public ParticleSystem GearsStuckParticles;

        /// <summary>
        /// Seconds of full-speed travel needed to finish. SetDifficulty divides it in place once,
        /// so the inspector value is replaced at runtime.
        /// </summary>
        public float CompactorCompleteTime = 30f;
        public float CompactorPlayerDifficultyMultiplier = 1.08f;
        public float InitialJamTime = 14f;
        /// <summary>
        /// Base length of a jam that players cause; the scaled value used at runtime is
        /// SheetJamTimeFinal.
        /// </summary>
        public float SheetJamTime = 24f;

        public int SequencesRequired = 4;
        private int SequencesCompleted = 0;

        public Renderer SheetRenderer;
        public InteractTrigger JamTrigger;
        public InteractTrigger StartTrigger;

        /// <summary>
        /// Stays 0 until SetDifficulty runs on the first unjam, and the jam trigger only becomes
        /// interactable at that unjam.
        /// </summary>
        private float SheetJamTimeFinal;
        private bool HasSetDifficulty = false;

        /// <summary>
        /// Filled by the trigger callbacks and used only for its count when difficulty is set.
        /// </summary>
        private List<PlayerControllerB> PlayersInCompactor = new();

        private float CompactorProgressTime;
        private bool CompactorStarted;
        private bool CompactorFinished;
        private float CompactorProgress = 0f;
        /// <summary>
        /// Ramps from 0 to about 1, and each jam resets it to 0, so movement speeds back up after
        /// every unjam.
        /// </summary>
        private float CompactorTravelSpeed;

        private float JammedTime;
        private bool Jammed = false;

        private void OnTriggerEnter(Collider other)
        {
            if (other.tag == "Player")
            {
                PlayerControllerB player = other.GetComponent<PlayerControllerB>();
                if (player != null)
                    PlayersInCompactor.Add(player);
            }
        }
        
        private void OnTriggerExit(Collider other)
        {
            if (other.tag == "Player")
            {
                PlayerControllerB player = other.GetComponent<PlayerControllerB>();
                if (player != null)
                    PlayersInCompactor.Remove(player);
            }
        }

        public void StartCompactor()
        {
            StartCompactorServerRpc();
        }

        /// <summary>
        /// Ownership is not required, so a start request from any client reaches the server.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void StartCompactorServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsServer) { CompactorStarted = true; StartCompactorClientRpc(); }
        }
        
        [ClientRpc]
        private void StartCompactorClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // Leaves the compactor jammed for InitialJamTime, so the first movement comes from
            // Update's countdown and not from this call.
            if (IsClient) { StartTrigger.interactable = false; CompactorStarted = true; Jammed = true; JammedTime = InitialJamTime; CompactorMovingSfx.volume = 0f; CompactorMovingSfx.pitch = 0.5f; CompactorSfx.PlayOneShot(CompactorStartClip); CompactorMovingSfx.Play(); GearsStuckParticles.Play(); CompactorAnimator.SetTrigger("close"); }
        }

        /// <summary>
        /// Runs only on the server, from the first unjam. With 3 players the multiplier is 1.08 × 2
        /// = 2.16, so the 24 s jam becomes about 11.1 s and the 30 s run about 13.9 s. With zero or
        /// one player the multiplier stays 1.
        /// </summary>
        private void SetDifficulty()
        {
            int playerCount = PlayersInCompactor.Count;
            float multiplier = 1f;

            if (playerCount > 1)
            {
                multiplier = CompactorPlayerDifficultyMultiplier * (playerCount - 1);
            }

            SheetJamTimeFinal = SheetJamTime / multiplier;
            // Divides the field in place; HasSetDifficulty keeps this from compounding.
            CompactorCompleteTime /= multiplier;

            SetDifficultyClientRpc(SheetJamTimeFinal, CompactorCompleteTime);
        }
        
        [ClientRpc]
        private void SetDifficultyClientRpc(float jamTime, float completeTime)
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsClient) { SheetJamTimeFinal = jamTime; CompactorCompleteTime = completeTime; }
        }

        private void Update()
        {
            if (!CompactorStarted || CompactorFinished)
                return;

            CompactorMovingSfx.volume = 0.3f + 0.8f * CompactorTravelSpeed;
            // Pitch gains up to 0.5 from speed and 0.3 from progress. For example, speed 1 at
            // progress 0.5 gives 1.15.
            CompactorMovingSfx.pitch = 0.5f + 0.5f * CompactorTravelSpeed + 0.3f * CompactorProgress;
            CompactorAnimator.SetFloat("compactorProgress", CompactorProgress);

            // Each peer counts its own jam down with its local frame time; no RPC ends a jam.
            if (Jammed)
            {
                if (JammedTime > 0)
                {
                    JammedTime -= Time.deltaTime;
                }
                else
                {
                    Jammed = false;
                    UnJamCompactor();
                }
            }
            else
            {
                if (CompactorTravelSpeed < 1f)
                {
                    // Adds 0.5 per second, so speed reaches full about two seconds after an unjam.
                    CompactorTravelSpeed += Time.deltaTime * 0.5f;
                }

                if (CompactorProgressTime < CompactorCompleteTime)
                {
                    // Progress time advances at the ramped speed, so both jams and the ramp delay
                    // completion. For example, progress time 15 of 30 gives progress 0.5.
                    CompactorProgressTime += Time.deltaTime * CompactorTravelSpeed;
                    CompactorProgress = (1f / CompactorCompleteTime) * CompactorProgressTime;
                }
                else
                {
                    // Every peer reaches this branch in its own Update; setting CompactorFinished
                    // right after stops any repeat call on that peer.
                    CompactorFinishServerRpc();
                    CompactorFinished = true;
                }
            }
        }
        
        [ServerRpc]
        private void CompactorFinishServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsServer) { CompactorFinished = true; CompactorFinishClientRpc(); }
        }

        [ClientRpc]
        private void CompactorFinishClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsClient) { CompactorFinished = true; CompactorTravelSpeed = 0; SheetRenderer.enabled = false; GearsStuckParticles.Stop(); CompactorSfx.PlayOneShot(CompactorFinishClip); CompactorMovingSfx.Stop(); JamTrigger.interactable = false; CompactorParticles.Stop(); }
        }

        /// <summary>
        /// Runs on every peer when its local countdown hits zero, and re-enables the jam trigger so
        /// players can stall the compactor again.
        /// </summary>
        private void UnJamCompactor()
        {
            CompactorSfx.PlayOneShot(CompactorUnJamClip);
            SheetRenderer.enabled = false;
            GearsStuckParticles.Stop();
            JamTrigger.interactable = true;

            SheetBreakParticles.Play();
            CompactorParticles.Play();
            // The int overload of Random.Range excludes its upper bound, giving an index from 0 to
            // Count − 1.
            int clipIndex = UnityEngine.Random.Range(0, SheetDestroyClips.Count);
            SheetSfx.PlayOneShot(SheetDestroyClips[clipIndex]);

            // Difficulty is fixed once, from the players inside when the start-up jam ends.
            if (IsServer && !HasSetDifficulty)
            {
                HasSetDifficulty = true;
                SetDifficulty();
            }
        }
        
        [ServerRpc(RequireOwnership = false)]
        public void JamCompactorServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // Checks the server's own Jammed flag so overlapping requests start only one jam. The
            // flag clears when the server's Update finishes the countdown.
            if (IsServer) { if (!Jammed) { JamCompactorClientRpc(); Jammed = true; } }
        }

        [ClientRpc]
        private void JamCompactorClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            // Zeroes travel speed so movement must ramp up again after this jam.
            if (IsClient) { Jammed = true; JammedTime = SheetJamTimeFinal; CompactorTravelSpeed = 0; SheetRenderer.enabled = true; CompactorSfx.PlayOneShot(CompactorJamClip); CompactorMovingSfx.volume = 0.3f; CompactorMovingSfx.pitch = 0.5f; JamTrigger.interactable = false; SheetSfx.PlayOneShot(SheetJamCompactorClip); GearsStuckParticles.Play(); CompactorParticles.Stop(); }
        }

        /// <summary>
        /// The doors open only when the count equals SequencesRequired exactly, so later calls do
        /// nothing more. As a ClientRpc sender, this has to run on the server.
        /// </summary>
        public void IncreaseSequenceCompletion()
        {
            SequencesCompleted++;

            if (SequencesCompleted == SequencesRequired)
            {
                OpenEmergencyDoorsClientRpc();
            }
        }

        [ClientRpc]
        private void OpenEmergencyDoorsClientRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening) return;
            if (IsClient) { EmergencyDoors.Play(); CompactorEmergencyDoors.SetTrigger("open"); }
        }
    }
}
