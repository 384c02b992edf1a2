/*
 * Plays randomly chosen ambience clips through sets of audio sources, each on its own repeating
 * timer. Awake starts one coroutine for each source of each AmbiencePlayType. That coroutine waits
 * a random initial delay and decides whether to play from the local player's distance, the time of
 * day and the active flag. It then plays one clip and chains a fresh coroutine using the cooldown
 * range, so the cycle repeats for the object's lifetime. SetActive only flips the shared IsActive
 * flag, which every later check reads.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace SelroRia.Features
{
    internal class RandomAmbiencePlayer : MonoBehaviour
    {
        public bool IsActive = true;
        public AmbiencePlayType[] AmbienceTypes = [new AmbiencePlayType()];
        private void Awake()
        {
            // Every source gets its own coroutine, so sources within the same type fire on
            // unrelated schedules.
            for (int id = 0; id < AmbienceTypes.Length; id++)
            {
                for (int source = 0; source < AmbienceTypes[id].AudioSources.Count; source++)
                {
                    StartAudioDelay(id, source);
                }
            }
        }

        public void SetActive(bool active)
        {
            // Running timers keep going while inactive; only the play check at each tick sees the
            // change.
            IsActive = active;
        }

        /// <summary>
        /// DisableAtTime and EnableAtTime are compared against currentDayTime divided by totalTime,
        /// e.g. 600 of 750 gives 0.8.
        /// </summary>
        [System.Serializable]
        public class AmbiencePlayType
        {
            public string Name;
            public bool IgnoreInactive;
            public bool DisableAtNight;
            public bool PlayOnlyAtNight;
            [Tooltip("Point in the day"), Range(0f, 1f)]
            public float DisableAtTime = 0.8f;
            [Tooltip("Point in the day"), Range(0f, 1f)]
            public float EnableAtTime = 0.8f;
            public List<AudioSource> AudioSources;
            public List<AudioClip> AmbienceClips;
            public float InitialSoundDelayMin;
            public float InitialSoundDelayMax;
            public float SoundCooldownMin;
            public float SoundCooldownMax;
        }

        private void StartAudioDelay(int id, int source)
        {
            StartCoroutine(PlayAudioDelayCoroutine(id, source, AmbienceTypes[id].InitialSoundDelayMin, AmbienceTypes[id].InitialSoundDelayMax));
        }

        private IEnumerator PlayAudioDelayCoroutine(int id, int source, float delayMin, float delayMax)
        {
            yield return new WaitForSeconds(Random.Range(delayMin, delayMax));
            float Distance = Vector3.Distance(AmbienceTypes[id].AudioSources[source].transform.position, GameNetworkManager.Instance.localPlayerController.transform.position);
            float currentTimeInDay = TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime;
            // Playing needs the local player inside the source's maxDistance. With both thresholds
            // at 0.8, a DisableAtNight type is silent from 0.8 onward while a PlayOnlyAtNight type
            // plays only above 0.8. Inactive state mutes types that do not set IgnoreInactive.
            bool shouldPlay = Distance < AmbienceTypes[id].AudioSources[source].maxDistance &&
                              !(AmbienceTypes[id].DisableAtNight && currentTimeInDay >= AmbienceTypes[id].DisableAtTime) &&
                              !(AmbienceTypes[id].PlayOnlyAtNight && currentTimeInDay <= AmbienceTypes[id].EnableAtTime) &&
                              (IsActive || AmbienceTypes[id].IgnoreInactive);
            if (shouldPlay)
            {
                int clipIndex = Random.Range(0, AmbienceTypes[id].AmbienceClips.Count);
                AmbienceTypes[id].AudioSources[source].PlayOneShot(AmbienceTypes[id].AmbienceClips[clipIndex]);
            }
            // Rescheduled whether or not a clip played, so skipped ticks still keep the cycle
            // alive.
            RestartAudio(id, source);
        }

        private void RestartAudio(int id, int source)
        {
            StartCoroutine(PlayAudioDelayCoroutine(id, source, AmbienceTypes[id].SoundCooldownMin, AmbienceTypes[id].SoundCooldownMax));
        }
    }
}
