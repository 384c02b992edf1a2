/*
 * Adds the given amount to the serialized audio source's volume, so a negative value lowers it.
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class AudioSourceVolumeAdjuster : MonoBehaviour
    {
        [SerializeField]
        private AudioSource Audio;

        public void AudioAdjust(float volume)
        {
            Audio.volume += volume;
        }
    }
}
