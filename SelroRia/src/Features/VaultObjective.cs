/*
 * Links a vault to three dial knobs, a big knob and a button-spam objective. Nine seconds after
 * Start, the server sets the big knob's target to Knobs[0] minus Knobs[1] plus Knobs[2]; it adds
 * 24 if that is negative, and in that case tells clients to show HintText. CheckDials asks the
 * server to test every knob and the big knob, and only when all are correct are clients told the
 * button-spam objective may finish. OpenVault locks all triggers and plays the opening animation
 * and sound on the instance it is called on.
 */
using Unity.Netcode;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using System.Collections;

namespace SelroRia.Features
{
    class VaultObjective : NetworkBehaviour
    {
        public ButtonSpamObjective ButtonSpamObjective;
        public Animator VaultAnimator;
        public AudioSource VaultAudio;
        public AudioClip VaultOpenAudio;
        public List<FaultyKnob> Knobs;
        public FaultyKnob BigKnob;
        public MeshRenderer HintText;

        [ServerRpc(RequireOwnership = false)]
        void SetBigValueServerRpc()
        {
            if (IsServer)
            {
                bool hint = false;
                // Needs at least three entries in Knobs. For example, 5 - 12 + 3 = -4, which
                // becomes 20 with the hint shown.
                int bigValue = Knobs[0].CorrectKnobState - Knobs[1].CorrectKnobState + Knobs[2].CorrectKnobState;
                if (bigValue < 0)
                {
                    bigValue += 24;
                    hint = true;
                }
                BigKnob.SetSpecificKnobValue(bigValue);
                SetClientStuffClientRpc(hint);
            }
        }

        [ClientRpc]
        void SetClientStuffClientRpc(bool hint){
            if (hint) HintText.enabled = true;
        }

        void Start()
        {
            StartCoroutine(DelayCoroutine());
        }

        IEnumerator DelayCoroutine()
        {
            // Every instance runs this coroutine, so each one sends the request and the server
            // handles each call.
            yield return new WaitForSeconds(9f);
            SetBigValueServerRpc();
        }

        public void CheckDials()
        {
            CheckDetailsServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void CheckDetailsServerRpc()
        {
            if (IsServer)
            {
                bool allCorrect = true;
                foreach (FaultyKnob knob in Knobs)
                {
                    if (!knob.IsCorrect)
                    {
                        allCorrect = false;
                        break;
                    }
                }
                if (!BigKnob.IsCorrect) allCorrect = false;

                // Only true is ever sent, so a failed check leaves CanFinish as it was.
                if (allCorrect) SetButtonSpamCanFinishClientRpc(true);
            }
        }

        [ClientRpc]
        void SetButtonSpamCanFinishClientRpc(bool canFinish)
        {
            ButtonSpamObjective.CanFinish = canFinish;
        }

        /// <summary>
        /// Runs locally with no RPC, so it changes only the instance that calls it.
        /// </summary>
        public void OpenVault()
        {
            foreach (FaultyKnob knob in Knobs)
            {
                knob.KnobTrigger.interactable = false;
            }
            BigKnob.KnobTrigger.interactable = false;
            ButtonSpamObjective.PressTrigger.interactable = false;

            VaultAnimator.SetTrigger("open");
            VaultAudio.PlayOneShot(VaultOpenAudio);
        }
    }
}
