/*
 * Drives one networked dial: the server holds its position and target, and every change is
 * broadcast by a ClientRpc that plays sounds and rotates the knob on each peer. Turning goes
 * through IncreaseKnob, which asks the server to advance the position by one step with wraparound,
 * then asks the linked knob puzzle or vault objective to check the dials. Values are rolled once,
 * five seconds after Awake, and SetSpecificKnobValue can replace the target afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class FaultyKnob : NetworkBehaviour
    {
        public int KnobState = 0;
        public int CorrectKnobState = 0;
        public int KnobTurnAmount = 6;
        public bool MakesCorrectSound = true;

        [SerializeField]
        KnobsPuzzleController KnobsController;
        [SerializeField]
        VaultObjective VaultPuzzleController;
        public InteractTrigger KnobTrigger; 
        [SerializeField]
        Transform KnobTransform;
        [SerializeField]
        List<AudioClip> KnobTwistSounds;
        [SerializeField]
        AudioClip KnobCorrect;
        [SerializeField]
        List<AudioClip> KnobZap;
        [SerializeField]
        ParticleSystem ZapParticle;
        [SerializeField]
        AudioSource KnobSfx;

        public bool IsCorrect;
        public bool IsKnobSet;
        public bool Faulty;

        void Awake()
        {
            // Knob values are rolled five seconds after Awake, so all clients receive the first
            // ClientRpc. Every peer asks; only the first request rolls.
            StartCoroutine(DelayCoroutine());
        }

        [ServerRpc(RequireOwnership = false)]
        void SetKnobValuesServerRpc()
        {
            // Later requests get the values already rolled, so progress is kept.
            if (IsKnobSet) { SetknobValueClientRpc(KnobState, CorrectKnobState, IsCorrect); return; }
            // Random.Range with ints excludes the upper bound, so both values fall in 0 to
            // KnobTurnAmount-1 (0–5 for 6). They can match, leaving the knob already correct.
            KnobState = UnityEngine.Random.Range(0, KnobTurnAmount);
            CorrectKnobState = UnityEngine.Random.Range(0, KnobTurnAmount);
            IsKnobSet = true;
            if (KnobState == CorrectKnobState) IsCorrect = true;
            else IsCorrect = false;
            SetknobValueClientRpc(KnobState, CorrectKnobState, IsCorrect);
        }

        /// <summary>
        /// Replaces only the target and recomputes IsCorrect against the current position before
        /// broadcasting all three values.
        /// </summary>
        public void SetSpecificKnobValue(int knobState)
        {
            CorrectKnobState = knobState;
            if (KnobState == CorrectKnobState) IsCorrect = true;
            else IsCorrect = false;
            SetknobValueClientRpc(KnobState, CorrectKnobState, IsCorrect);
        }

        IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5);
            SetKnobValues();
        }

        void SetKnobValues()
        {
            SetKnobValuesServerRpc();
        }

        [ClientRpc]
        void SetknobValueClientRpc(int dialState, int correctDialState, bool Correct)
        {
            // Each broadcast, including the first roll, plays one random twist clip.
            int twistIndex = UnityEngine.Random.Range(0, KnobTwistSounds.Count);
            KnobSfx.PlayOneShot(KnobTwistSounds[twistIndex]);
            // A faulty knob plays a zap and particles in place of the correct chime, even when the
            // position matches.
            if (Faulty)
            {
                int zapIndex = UnityEngine.Random.Range(0, KnobZap.Count);
                KnobSfx.PlayOneShot(KnobZap[zapIndex]);
                ZapParticle.Play();
            } 
            else if (Correct && MakesCorrectSound) KnobSfx.PlayOneShot(KnobCorrect);
            // The rotation is set from the state rather than added to, so repeated broadcasts
            // don't drift. With 6 states each step is 60°, so state 3 gives 180° about Y.
            float angle = (360f / KnobTurnAmount) * dialState;
            Quaternion newRotation = Quaternion.Euler(0, angle, 0);
            KnobTransform.localRotation = newRotation;
        }

        public void IncreaseKnob()
        {
            CorrectKnobStateServerRpc();
            // Both checks use null-conditional calls, so either controller can be left unassigned.
            KnobsController?.CheckKnobsServerRpc();
            VaultPuzzleController?.CheckDials();
        }

        [ServerRpc(RequireOwnership = false)]
        void CorrectKnobStateServerRpc()
        {
            // Wraps from the last state back to 0: with 6 states, 5 goes to 0.
            if (KnobState < KnobTurnAmount - 1) KnobState++;
            else KnobState = 0;

            if (KnobState == CorrectKnobState) IsCorrect = true;
            else IsCorrect = false;

            SetknobValueClientRpc(KnobState, CorrectKnobState, IsCorrect);
        }
    }
}
