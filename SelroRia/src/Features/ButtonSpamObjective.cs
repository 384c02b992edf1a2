/*
 * Drives a shared objective where players press a button many times. Local presses go through
 * PressIncrease or PressFinish to a server RPC, which counts presses and decides completion. A
 * client RPC then updates each client's animation target, sounds and trigger state. Update eases
 * an animator float toward that target and fades a looping sound that each press boosts. When
 * CanFinish is false, reaching the goal counts as a failure: the server resets the count and
 * clients re-enable pressing after two seconds.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class ButtonSpamObjective : NetworkBehaviour
    {
        public int SpamAmount = 20;
        public float AnimationFlowSpeedMultiplier = 0.2f;
        private int TimesPressed = 0;
        private float AnimationProgress = 0f;
        private float AnimationProgressFlow = 0f;
        public Animator Animator;
        public AudioSource LoopingSfx;
        private float AudioVolume = 0f;
        public AudioSource SpamObjectiveSfx;
        public AudioClip SuccessClip;
        public AudioClip FailClip;
        public ParticleSystem FinishParticles;
        public InteractTrigger PressTrigger;
        public bool CanPress = true;
        public bool CanFinish = true;
        private bool Completed = false;
        public string AnimatorFloatName;
        public UnityEvent PressEvent;
        public UnityEvent HostCompleteEvent;
        public UnityEvent ClientCompleteEvent;

        /// <summary>
        /// CanPress is checked only on the calling client; the server RPC does not look at it.
        /// </summary>
        public void PressIncrease() { if (CanPress) PressIncreaseServerRpc(false); }
        public void PressFinish() { if (CanPress) PressIncreaseServerRpc(true); }

        private void Update()
        {
            if (LoopingSfx != null)
                if (AudioVolume > 0f)
                {
                    // The fade runs at 2 per second, so a loop at volume 1 falls silent half a
                    // second after the last press.
                    AudioVolume -= 2f * Time.deltaTime;
                    LoopingSfx.volume = AudioVolume;
                }

            // The flow value only rises toward the target. At the default 0.2 per second a full
            // bar takes 5 seconds, and it can pass the target by up to one frame's step.
            if (AnimationProgressFlow < AnimationProgress)
            {
                AnimationProgressFlow += AnimationFlowSpeedMultiplier * Time.deltaTime;
                Animator.SetFloat(AnimatorFloatName, AnimationProgressFlow);
            }
        }

        public void EnableObjective()
        {
            PressTrigger.interactable = true;
            CanPress = true;
        }

        [ServerRpc(RequireOwnership = false)]
        private void PressIncreaseServerRpc(bool instaFinish)
        {
            // Once completed, further presses, PressFinish included, are ignored.
            if (Completed) return;
            bool finished = false;

            if (instaFinish)
            {
                finished = true;
                // An instant finish jumps the count to the goal, so progress is sent as 1.
                TimesPressed = SpamAmount;
            }
            else
            {
                // The press that brings the count to SpamAmount finishes, so with 20 it takes 20
                // presses.
                TimesPressed += 1;
                if (TimesPressed >= SpamAmount)
                {
                    finished = true;
                }
            }

            if (finished)
            {
                // If finishing is not allowed, the count restarts from zero on the server.
                if (CanFinish)
                {
                    Completed = true;
                    HostCompleteEvent.Invoke();
                }
                else TimesPressed = 0;
            }

            // Progress is the fraction of presses made: 5 presses of 20 give 0.05 × 5 = 0.25.
            // After a failed finish this is 0, but clients still show 1 because completed is true.
            float animationProgress = (1f / SpamAmount) * TimesPressed;
            PressIncreaseClientRpc(animationProgress, finished, CanFinish);
        }

        [ClientRpc]
        private void PressIncreaseClientRpc(float animationProgress, bool completed, bool canFinish)
        {
            PressEvent.Invoke();

            if (completed)
            {
                if (CanFinish)
                {
                    CanPress = false;
                    ClientCompleteEvent.Invoke();
                    SpamObjectiveSfx?.PlayOneShot(SuccessClip);
                    FinishParticles?.Play();
                    if (PressTrigger != null) PressTrigger.interactable = false;
                    AnimationProgress = 1f;
                }
                else
                {
                    AnimationProgress = 1f;
                    CanPress = false;
                    SpamObjectiveSfx?.PlayOneShot(FailClip);
                    if (PressTrigger != null) PressTrigger.interactable = false;
                    // StartCoroutine needs this object active, otherwise pressing never comes back
                    // after a failure.
                    StartCoroutine(ResetCoroutine());
                    AnimationProgress = 1f;
                }
            }
            else
            {
                AnimationProgress = animationProgress;
            }
            // Each press adds 0.8 while the volume is below 1, so it can reach up to 1.8 before
            // Update fades it.
            if (AudioVolume < 1f) AudioVolume += 0.8f;
        }

        /// <summary>
        /// Restores pressing and rewinds both progress values after two seconds; the server count
        /// was already zeroed.
        /// </summary>
        private System.Collections.IEnumerator ResetCoroutine()
        {
            yield return new WaitForSeconds(2f);
            CanPress = true;
            PressTrigger.interactable = true;
            AnimationProgressFlow = 0f;
            AnimationProgress = 0f;
        }
    }
}
