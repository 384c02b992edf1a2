/*
 * Models ice that cracks and then breaks under players' weight, with the server deciding and
 * clients playing the effects. OnTriggerEnter and OnTriggerExit keep a list of players inside this
 * object's trigger, and the server sums their extra carry weight once per second. Weight held
 * above a per-instance random threshold first cracks the ice and later breaks it. A separate
 * countdown breaks it after AutoBreakTime seconds whatever the load. ApproachBreak offers either a
 * 25% chance of breaking or a certain break, and the break can also play a worm animation.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Features
{
    internal class BreakingIce : NetworkBehaviour
    {
        public Animator HoleAnimator;
        public Animator WormAnimator;
        public List<string> WormAnimStrings;
        /// <summary>
        /// Filled by the trigger callbacks on every peer, but read only by the server in
        /// UpdateWeight.
        /// </summary>
        private List<PlayerControllerB> PlayersOnIce = new List<PlayerControllerB>();
        public float WeightThresholdMin = 0.08f;
        public float WeightThresholdMax = 0.7f;
        public float AutoBreakTime = 420f;
        public GameObject IceObject;
        public InteractTrigger InitialCheckTrigger;
        public Collider PhysicsCollider;
        public BoxCollider IcePhysicsCollider;
        public Collider WeightCollider;
        public DecalProjector DecalProjector;
        public ParticleSystem BreakParticles;
        public AudioSource Audio;
        public List<AudioClip> IceCrack;
        public AudioClip IceBreak;

        private float CurrentWeight;
        private float WeightThreshholdFinal;
        private float BreakTimeFinal;
        private int BreakState;
        private float CurrentBreakTime;
        public float BreakTimeMin = 3f;
        public float BreakTimeMax = 8f;
        private float WeightCheckTime;
        private float WeightCheckInterval = 1f;
        /// <summary>
        /// Number of cracks before the next timeout breaks the ice; at 1 there is one crack and
        /// then a break.
        /// </summary>
        private int BreakAtState = 1;
        private bool IceBroken = false;

        private void Awake()
        {
            // Each piece of ice rolls its own threshold in [0.08, 0.7] and its own delay in [3, 8]
            // seconds by default, so pieces differ in how much load they take.
            WeightThreshholdFinal = UnityEngine.Random.Range(WeightThresholdMin, WeightThresholdMax);
            BreakTimeFinal = UnityEngine.Random.Range(BreakTimeMin, BreakTimeMax);
            // Replaces any IcePhysicsCollider set in the inspector with the BoxCollider on this
            // object.
            IcePhysicsCollider = GetComponent<BoxCollider>();
        }

        private void Update()
        {
            if (!IsServer) return;
            if (IceBroken) return;
            // Weight is re-summed only once per WeightCheckInterval, so a player stepping on or
            // off changes the load up to a second later.
            if (WeightCheckTime < WeightCheckInterval)
            {
                WeightCheckTime += Time.deltaTime;
            }
            else
            {
                WeightCheckTime = 0f;
                UpdateWeight();
            }
            if (CurrentWeight > WeightThreshholdFinal)
            {
                // CurrentBreakTime is not reset when the weight drops below the threshold, so
                // overloaded time adds up across separate visits.
                CurrentBreakTime += Time.deltaTime;
                if (CurrentBreakTime > BreakTimeFinal) 
                {
                    if (BreakState < BreakAtState)
                    {
                        BreakState++;
                        CrackIceClientRpc();
                        // After the last crack the timer goes negative, so breaking needs twice
                        // the delay again. With BreakTimeFinal 5, the crack comes after 5
                        // overloaded seconds and the break 10 seconds after that.
                        if (BreakState == BreakAtState) CurrentBreakTime = -BreakTimeFinal;
                        else CurrentBreakTime = 0f;
                    }
                    else
                    {
                        IceBroken = true;
                        BreakIceClientRpc();
                        PlayersOnIce.Clear();
                    }
                }
            }

            // Counts down regardless of weight; at the default 420 the ice breaks about seven
            // minutes after the server starts updating it.
            if (AutoBreakTime > 0f)
            {
                AutoBreakTime -= Time.deltaTime;
            }
            else
            {
                IceBroken = true;
                BreakIceClientRpc();
                PlayersOnIce.Clear();
            }
        }

        /// <summary>
        /// The public entry always asks for the worm animation, and the guaranteed flag chooses
        /// between a certain break and a 25% roll.
        /// </summary>
        public void ApproachBreak(bool guaranteed = false) { ApproachBreakServerRpc(guaranteed, true); }
        [ServerRpc(RequireOwnership = false)]
        private void ApproachBreakServerRpc(bool guaranteed, bool worm)
        {
            if (!guaranteed)
            {
                bool destroy = false;
                // A roll below 0.25 breaks the ice; otherwise clients only lock the inspection
                // trigger.
                if (UnityEngine.Random.Range(0f, 1f) < 0.25f)
                {
                    destroy = true;
                    IceBroken = true;
                    PlayersOnIce.Clear();                          
                }
                ApproachBreakClientRpc(destroy, worm);
            }
            else
            {
                IceBroken = true;
                PlayersOnIce.Clear();
                ApproachBreakClientRpc(true, worm);
            }
        }

        [ClientRpc]
        private void ApproachBreakClientRpc(bool destroy, bool worm)
        {
            if (destroy)
            {
                if (worm)
                {
                    // The integer Random.Range excludes its upper bound, so the index is valid for
                    // any non-empty list.
                    int index = UnityEngine.Random.Range(0, WormAnimStrings.Count);
                    WormAnimator?.SetTrigger(WormAnimStrings[index]);
                }
                Audio.PlayOneShot(IceBreak);
                DecalProjector.enabled = false;
                BreakParticles.Play();
                IceObject.SetActive(false);
                PhysicsCollider.enabled = false;
                IcePhysicsCollider.enabled = false;
                WeightCollider.enabled = false;
            }
            // Runs whether or not the ice broke, so the inspection trigger can be used only once.
            InitialCheckTrigger.interactable = false;
        }

        [ClientRpc]
        private void CrackIceClientRpc()
        {
            HoleAnimator.SetTrigger("crack");
            int index = UnityEngine.Random.Range(0, IceCrack.Count);
            Audio.PlayOneShot(IceCrack[index]);
            // The decal marks the crack, and both break paths hide it again.
            DecalProjector.enabled = true;
        }

        [ClientRpc]
        private void BreakIceClientRpc()
        {
            Audio.PlayOneShot(IceBreak);
            DecalProjector.enabled = false;
            BreakParticles.Play();
            IceObject.SetActive(false);
            PhysicsCollider.enabled = false;
            IcePhysicsCollider.enabled = false;
            WeightCollider.enabled = false;
        }

        private void UpdateWeight()
        {
            float weight = 0f;
            foreach (PlayerControllerB player in PlayersOnIce)
            {
                // Each player adds carryWeight minus 0.9. Two players at 1.3 give 0.4 + 0.4 = 0.8,
                // which is above even the largest default threshold of 0.7, and a player at 0.9 or
                // below adds nothing or lowers the sum.
                weight += (player.carryWeight - 0.9f);
            }
            CurrentWeight = weight;
        }

        private void OnTriggerEnter(Collider other)
        {
            // Only colliders tagged Player that carry a PlayerControllerB are tracked. The list
            // allows duplicates, and each exit removes one entry.
            if (other.tag == "Player")
            {
                PlayerControllerB player = other.GetComponent<PlayerControllerB>();
                if (player != null) PlayersOnIce.Add(player);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.tag == "Player")
            {
                PlayerControllerB player = other.GetComponent<PlayerControllerB>();
                if (player != null) PlayersOnIce.Remove(player);
            }
        }
    }
}
