using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine;

namespace SelroRia.Features
{
    /// <summary>
    /// Target for animation events: the int argument picks an entry by index, so an out-of-range
    /// index throws.
    /// </summary>
    internal class AnimationAudioPlayer : MonoBehaviour
    {
        public AudioSource audioSource;
        public List<AudioClip> audioClips;
        public List<ParticleSystem> particleSystems;

        public List<UnityEvent> ExtraUnityEvents;

        public UnityEvent Event;

        public void PlayAudioInList(int clip)
        {
            audioSource.PlayOneShot(audioClips[clip]);
        }

        public void PlayParticleInList(int particleSystem)
        {
            particleSystems[particleSystem].Play();
        }

        public void InvokeExtraUnityEvent(int ev)
        {
            ExtraUnityEvents[ev].Invoke();
        }

        public void InvokeEvent()
        {
            // Only this single event is null-checked; the list entries are not.
            Event?.Invoke();
        }
    }
}
