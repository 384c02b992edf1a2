/*
 * Holds the controller's scene references, namely the button list, completion sound, event and
 * particles, plus the flag that stops repeated completion.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;

namespace SelroRia.Features
{
    internal partial class CrossButtonPuzzleController : NetworkBehaviour
    {
        public List<CrossButton> CrossButtons;

        public AudioSource AudioSource;
        public AudioClip CompletionClip;

        public UnityEvent UnityEvent;
        public ParticleSystem ParticleSystem;

        private bool Completed = false;
    }
}
