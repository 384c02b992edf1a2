/*
 * Public methods that take an index play a listed audio clip as a one-shot, start a listed
 * particle system or invoke a listed UnityEvent, and one more invokes a single event.
 */
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine;

namespace SelroRia.Features
{
    internal class AnimationAudioPlayer : MonoBehaviour
    {
        public AudioSource audioSource;
        public List<AudioClip> audioClips;
        public List<ParticleSystem> particleSystems;

        public List<UnityEvent> ExtraUnityEvents;

        public UnityEvent Event;

        /// <summary>
        /// The index is not range-checked, so an index outside the list throws, as it does in the
        /// other two list methods.
        /// </summary>
        public void PlayAudioInList(int clipIndex)
        {
            audioSource.PlayOneShot(audioClips[clipIndex]);
        }

        public void PlayParticleInList(int particleIndex)
        {
            particleSystems[particleIndex].Play();
        }

        public void InvokeExtraUnityEvent(int eventIndex)
        {
            ExtraUnityEvents[eventIndex].Invoke();
        }

        public void InvokeEvent()
        {
            Event?.Invoke();
        }
    }
}
