/*
 * Each instance grabs the AudioSource on its own object. FadeAudio on any one instance fades the
 * audio of every MassAudioManager in the scene over one second. All the fades run as coroutines on
 * the instance that was called. Passing true fades toward volume 1, and passing false fades toward
 * 0.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class MassAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Filled on the first fade and then reused, so managers created after that call are never
        /// faded.
        /// </summary>
        List<MassAudioManager> AudioManagers = new List<MassAudioManager>();
        public AudioSource AudioSource;

        private void Awake()
        {
            AudioSource = GetComponent<AudioSource>();
        }
        public void FadeAudio(bool off)
        {
            GatherAudioSources(off);
        }
        private void GatherAudioSources(bool off)
        {
            if(AudioManagers.Count == 0)
            {
                MassAudioManager[] managers = FindObjectsByType<MassAudioManager>(FindObjectsSortMode.None);
                foreach (MassAudioManager manager in managers)
                {
                    AudioManagers.Add(manager);
                }
            }
          
            foreach (MassAudioManager manager in AudioManagers)
            {
                if (!off)
                {
                    if (manager.AudioSource != null)
                        StartCoroutine(AudioFade(manager.AudioSource, 0f));
                }
                else
                {
                    if (manager.AudioSource != null)
                        StartCoroutine(AudioFade(manager.AudioSource, 1f));
                }
            }
        }
        private IEnumerator AudioFade(AudioSource audio, float targetVolume)
        {
            float time = 0;
            float duration = 1f;
            // Starts from the current volume, so a fade begun mid-fade continues from there. For
            // example, going from 0.4 to 0 gives 0.2 after half a second. Lerp clamps progress to
            // 1, so the last frame lands exactly on the target.
            float startVolume = audio.volume;

            while (time < duration)
            {
                time += Time.deltaTime;
                float progress = time / duration;
                audio.volume = Mathf.Lerp(startVolume, targetVolume, progress);
                yield return null;
            }
        }
    }
}
