/*
 * Fades one audio source down toward VolumeGoal while dimming is on, and back up to its Awake
 * volume when it is off. An optional second source moves the opposite way: toward
 * VolumeGoalInverse, then back to its own starting volume. DimAudio only sets a flag. Update
 * applies the fade every frame at TransitionSpeed volume units per second, and it turns dimming
 * off once the local player is dead.
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class AudioDimmer : MonoBehaviour
    {
        public AudioSource AudioSource;
        public AudioSource InverseAudioSource;

        private float CurrentVolume = 1f;
        private float CurrentVolumeInverse = 1f;

        private float InitialVolume = 1f;
        private float InitialVolumeInverse = 1f;

        public float VolumeGoal = 0f;
        public float VolumeGoalInverse = 1f;

        public float TransitionSpeed = 1f;

        private bool Dim = false;

        /// <summary>
        /// The volumes captured here are the restore targets, so AudioSource must be assigned
        /// before Awake; InverseAudioSource may be left null.
        /// </summary>
        private void Awake()
        {
            InitialVolume = AudioSource.volume;
            CurrentVolume = AudioSource.volume;

            if (InverseAudioSource != null)
            {
                InitialVolumeInverse = InverseAudioSource.volume;
                CurrentVolumeInverse = InverseAudioSource.volume;
            }
        }

        private void Update()
        {
            if (Dim && CurrentVolume > VolumeGoal)
            {
                // The goal is checked before stepping and the step is not clamped, so the volume
                // can end up to one frame's step past VolumeGoal.
                CurrentVolume -= Time.deltaTime * TransitionSpeed;
                AudioSource.volume = CurrentVolume;
            }
            else if (!Dim && CurrentVolume < InitialVolume)
            {
                CurrentVolume += Time.deltaTime * TransitionSpeed;
                AudioSource.volume = CurrentVolume;
            }

            if (InverseAudioSource != null)
            {
                if (Dim && CurrentVolumeInverse < VolumeGoalInverse)
                {
                    CurrentVolumeInverse += Time.deltaTime * TransitionSpeed;
                    InverseAudioSource.volume = CurrentVolumeInverse;
                }
                else if (!Dim && CurrentVolumeInverse > InitialVolumeInverse)
                {
                    CurrentVolumeInverse -= Time.deltaTime * TransitionSpeed;
                    InverseAudioSource.volume = CurrentVolumeInverse;
                }
            }

            if (Dim && GameNetworkManager.Instance.localPlayerController.isPlayerDead)
            {
                DimAudio(false);
            }
        }

        public void DimAudio(bool dim)
        {
            Dim = dim;
        }
    }
}
