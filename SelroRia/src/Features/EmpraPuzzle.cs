/*
 * Runs a networked puzzle in which a crane, a cart and a mortar must be used in order. The public
 * methods forward player actions to server RPCs that any client may call. On the server, those
 * RPCs update the private progress flags and broadcast client RPCs that play animations and change
 * trigger interactability. DoTriggerCheck turns the flags into one trigger-state code that sets
 * whether every client may use the vertical crane trigger, and which hover tip it shows. Clients
 * never change the progress flags themselves, so they only learn about progress through these
 * client RPCs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using SelroRia.Patches;
using System.Runtime.CompilerServices;

namespace SelroRia.Features
{
    internal class EmpraPuzzle : NetworkBehaviour
    {
        //CRANE
        [Header("Crane")]
        public InteractTrigger CraneHorizontalTrigger;
        public InteractTrigger CraneVerticalTrigger;
        public Animator CraneAnimator;
        public Animator CartAnimator;
        public Animator ApparatusAnimator;
        public Animator BombAnimator;

        /// <summary>
        /// Set only when MoveCrane(0) reaches the server and never cleared; while false,
        /// DoTriggerCheck sends code 0.
        /// </summary>
        bool CraneTurned = false;
        bool HasBomb = false;
        bool HasApparatus = false;
        /// <summary>
        /// MoveCrane(0) sets this to 1; MoveCrane(1) sets it to 3 if it is already 2, and to 2 from
        /// any other value.
        /// </summary>
        int CraneState = 0; //0 = Unmoved, 1 = Moved once, 2 = After interior pieces, 3 = After movement piece

        //MORTAR
        [Header("Mortar")]
        public InteractTrigger MortarTrigger;
        public InteractTrigger MortarPushTrigger;
        public Animator MortarCrankAnimator;
        public Animator MortarAnimator;
        public Animator OverseerAnimator;
        public Animator SeedAnimator;
        public List<Animator> TentacleAnimators;
        /// <summary>
        /// Set by FireMortarServerRpc; DoTriggerCheck needs it, after the apparatus and the bomb,
        /// before it sends code 5.
        /// </summary>
        bool MortarFired = false;



        //SETUP
        private void Awake()
        {
            // Both triggers start disabled; SetMortarReadyClientRpc re-enables the mortar, and
            // trigger code 1 or 5 re-enables the vertical crane trigger.
            MortarTrigger.interactable = false;
            MortarTrigger.disabledHoverTip = "Mortar not in position";

            CraneVerticalTrigger.disabledHoverTip = "Crane not in position";
            CraneVerticalTrigger.interactable = false;
        }

        //=== CART ====
        public void PlaceThing(int thing)
        {
            // 0 means the apparatus, and any other value means the bomb.
            PlaceThingServerRpc(thing);
        }
        [ServerRpc(RequireOwnership = false)]
        void PlaceThingServerRpc(int thing)
        {
            // Any nonzero value, for example 2, sets HasBomb; placing the same thing twice sets
            // the flag again and replays its animation.
            if (thing == 0) // Apparatus
            {
                HasApparatus = true;
            }
            else // Bomb
            {
                HasBomb = true;
            }
            PlaceThingClientRpc(thing);
            // Runs on the server after the flag is set, so the new hover tip accounts for the
            // placed item.
            DoTriggerCheck();

        }
        [ClientRpc]
        void PlaceThingClientRpc(int thing)
        {
            if (thing == 0) // Apparatus
            {
                ApparatusAnimator.SetTrigger("place");
            }
            else // Bomb
            {
                BombAnimator.SetTrigger("place");
            }
        }
        public void MoveCrane(int craneState)
        {
            MoveCraneServerRpc(craneState);
        }
        [ServerRpc(RequireOwnership = false)]
        void MoveCraneServerRpc(int craneState)
        {
            // Branches that start CraneCooldownCoroutine clear this, because the coroutine runs
            // DoTriggerCheck itself once the cooldown ends.
            bool triggerCheck = true;
            switch (craneState)
            {
                case 0: // Start
                    this.CraneState = 1;
                    MoveCraneClientRpc(craneState);


                    StartCoroutine(CraneCooldownCoroutine());

                    triggerCheck = false;
                    CraneTurned = true;
                    break;
                case 1: // Horizontal pull
                    // The second horizontal pull sends animation code 2 (craneState + 1) with no
                    // cooldown. Example: MoveCrane(1) with CraneState 2 sets CraneState to 3,
                    // plays Move3 and CraneRoll, and DoTriggerCheck then sends code 6.
                    if (this.CraneState == 2)
                    {
                        this.CraneState = 3;
                        MoveCraneClientRpc(craneState + 1);
                    } else
                    {
                        StartCoroutine(CraneCooldownCoroutine());
                        triggerCheck = false;
                        this.CraneState = 2;
                        MoveCraneClientRpc(craneState);
                    }
                    break;
            }
            // A craneState other than 0 or 1 changes nothing but still re-sends the current
            // trigger state.
            if (triggerCheck) DoTriggerCheck();
        }
        /// <summary>
        /// Runs on the server and checks the conditions in a fixed order. At CraneState 2, the
        /// first missing item chooses the tip: with the apparatus placed but no bomb, it sends code
        /// 3 whether or not the mortar has fired.
        /// </summary>
        void DoTriggerCheck()
        {
            if (!CraneTurned)
            {
                SetTriggerStateClientRpc(0); // Wrong turned
            }
            else
            {
                if (CraneTurned && CraneState == 1)
                {
                    SetTriggerStateClientRpc(1); // Turned
                }
                else if (CraneState == 2) // After first movement
                {
                    if (!HasApparatus)
                    {
                        SetTriggerStateClientRpc(2); // No apparatus
                    }
                    else if (!HasBomb)
                    {
                        SetTriggerStateClientRpc(3); // No bomb
                    }
                    else if (!MortarFired)
                    {
                        SetTriggerStateClientRpc(4); // No mortar fire
                    }
                    else
                    {
                        SetTriggerStateClientRpc(5); // Main switch can be pulled
                    }
                }
                else if (CraneState == 3) // After second
                {
                    SetTriggerStateClientRpc(6); // Animation mostly done
                }
            }
        }

        /// <summary>
        /// The codes are animation steps, not CraneState values; code 2 is only sent by the second
        /// horizontal pull.
        /// </summary>
        [ClientRpc]
        void MoveCraneClientRpc(int craneState)
        {
            switch (craneState)
            {
                case 0: // Start
                    CraneAnimator.SetTrigger("Move1");
                    CraneHorizontalTrigger.interactable = false;
                    break;
                case 1: // Horizontal pull
                    
                    CraneAnimator.SetTrigger("Move2");
                    break;
                case 2: // During interior pieces
                    CraneAnimator.SetTrigger("Move3");
                    CartAnimator.SetTrigger("CraneRoll");
                    CraneVerticalTrigger.interactable = false;
                    CraneVerticalTrigger.disabledHoverTip = "";
                    break;
            }
        }
        /// <summary>
        /// Codes 0 to 7 are handled and any other code does nothing. Only code 5 sets hoverTip, and
        /// code 1 enables the trigger without changing its tip.
        /// </summary>
        [ClientRpc]
        void SetTriggerStateClientRpc(int triggerState)
        {
            switch (triggerState)
            {
                case 0:
                    CraneVerticalTrigger.disabledHoverTip = "Crane not in position";
                    CraneVerticalTrigger.interactable = false;
                    break;
                case 1:
                    CraneVerticalTrigger.interactable = true;
                    break;
                case 2:
                    CraneVerticalTrigger.interactable = false;
                    CraneVerticalTrigger.disabledHoverTip = "No apparatus in the cart";
                    break;
                case 3:
                    CraneVerticalTrigger.interactable = false;
                    CraneVerticalTrigger.disabledHoverTip = "No atomic bomb in the cart";
                    break;
                case 4:
                    CraneVerticalTrigger.interactable = false;
                    CraneVerticalTrigger.disabledHoverTip = "Seed not destroyed";
                    break;
                case 5:
                    CraneVerticalTrigger.interactable = true;
                    CraneVerticalTrigger.hoverTip = "Raise crane hook : [E]";
                    break;
                case 6:
                    CraneVerticalTrigger.interactable = false;
                    CraneVerticalTrigger.disabledHoverTip = "";
                    break;
                case 7:
                    CraneVerticalTrigger.interactable = false;
                    CraneVerticalTrigger.disabledHoverTip = "Crane moving";
                    break;

            }
        }


        public void SetMortarReady()
        {
            SetMortarReadyServerRpc();
        }

        public void FireMortar()
        {
            FireMortarServerRpc();
        }
        /// <summary>
        /// MortarFired is set before DoTriggerCheck so that the check can already send code 5 if
        /// the cart is loaded and the crane is at state 2.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void FireMortarServerRpc()
        {
            MortarFired = true;
            DoTriggerCheck();
            FireMortarClientRpc();
        }

        [ClientRpc]
        void FireMortarClientRpc()
        {
            MortarTrigger.interactable = false;
            MortarTrigger.disabledHoverTip = "Mortar fired";
            MortarCrankAnimator.SetTrigger("Cranktrigger2");
            MortarAnimator.SetTrigger("MortarFire");

            OverseerAnimator.SetTrigger("Eye");

            // Each client runs its own copy of the seed and tentacle sequence, timed from when it
            // received this RPC.
            StartCoroutine(SeedDestructionSequenceCoroutine());
        }

        [ServerRpc(RequireOwnership = false)]
        void SetMortarReadyServerRpc()
        {
            SetMortarReadyClientRpc();
        }

        [ClientRpc]
        void SetMortarReadyClientRpc()
        {
            MortarTrigger.interactable = true;

            MortarCrankAnimator.SetTrigger("Cranktrigger1");
            MortarAnimator.SetTrigger("MortarDrop");
            // Disabling the push trigger stops the mortar from being set ready again once it is in
            // position.
            MortarPushTrigger.interactable = false;
        }

        /// <summary>
        /// Started by the server. Code 7 shows "Crane moving" to every client, and after 8.5
        /// seconds the trigger is re-evaluated from the current flags.
        /// </summary>
        IEnumerator CraneCooldownCoroutine()
        {
            SetTriggerStateClientRpc(7);
            yield return new WaitForSeconds(8.5f);
            DoTriggerCheck();
        }

        /// <summary>
        /// The seed explodes 5.75 s after the mortar fires, and the tentacles wake at 10.35, 11.55,
        /// 13.15, 15.35, 16.15, 17.55 and 18.55 s. The tentacle at index i gets the trigger "Awake"
        /// followed by i + 1, so TentacleAnimators needs at least seven entries, indices 0 to 6.
        /// </summary>
        IEnumerator SeedDestructionSequenceCoroutine()
        {
            yield return new WaitForSeconds(5.75f);
            SeedAnimator.SetTrigger("SeedExplode");

            yield return new WaitForSeconds(4.6f);
            TentacleAnimators[4].SetTrigger("Awake5");

            yield return new WaitForSeconds(1.2f);
            TentacleAnimators[1].SetTrigger("Awake2");

            yield return new WaitForSeconds(1.6f);
            TentacleAnimators[2].SetTrigger("Awake3");

            yield return new WaitForSeconds(2.2f);
            TentacleAnimators[5].SetTrigger("Awake6");

            yield return new WaitForSeconds(0.8f);
            TentacleAnimators[3].SetTrigger("Awake4");

            yield return new WaitForSeconds(1.4f);
            TentacleAnimators[6].SetTrigger("Awake7");

            yield return new WaitForSeconds(1f);
            TentacleAnimators[0].SetTrigger("Awake1");
        }

    }
}
