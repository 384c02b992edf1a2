/*
 * Plays one clip chosen by the local player's Steam ID. The first entry in Sounds with a matching
 * ID wins, and BaseAudioClip plays only when none matches.
 */
using System.Collections.Generic;
using UnityEngine;
using SelroRia.Features;

namespace SelroRia.Features;

internal class PlayerSpecificSound : MonoBehaviour
{
    public AudioSource AudioSource;

    public AudioClip BaseAudioClip;

    public List<PlayerSound> Sounds;

    public void PickAudioToPlay()
    {
        var playBaseClip = true;
        var id = GameNetworkManager.Instance.localPlayerController.playerSteamId;
        foreach (var sound in Sounds)
            if (id == sound.SteamId)
            {
                AudioSource.PlayOneShot(sound.AudioClip);
                playBaseClip = false;
                break;
            }

        if (playBaseClip) AudioSource.PlayOneShot(BaseAudioClip);
    }
}

/// <summary>
/// Pairs a Steam ID with the clip to play for that player. It is serializable so Sounds can be
/// filled in the inspector.
/// </summary>
[System.Serializable]
public class PlayerSound
{
    public ulong SteamId;
    public AudioClip AudioClip;
}
