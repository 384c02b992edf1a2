/*
 * Runs a tuning puzzle in which a twelve-position dial must be turned until its tone matches a
 * hidden target tone, then confirmed with a button. The server holds the dial position and the
 * target, rolled once after a five-second delay. Each change is broadcast through
 * SetRadioValuesClientRpc, which rotates the dial and sets the pitch of two audio sources, one for
 * the dial and one for the target. IncreaseRadio steps the dial on the server, and ConfirmState
 * asks the server to check for a match; a match fires the host event and then tells clients to
 * lock the controls and show the green lamp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using DunGen;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;
using SelroRia.Features;
using BepInEx.Configuration;

using Vector2 = UnityEngine.Vector2;
using Component = UnityEngine.Component;
using UnityEngine.Events;

namespace SelroRia.Features
{
    public class RadioDecoder : NetworkBehaviour
    {
 
        [SerializeField] private Transform DialTransform;

        [SerializeField] private AudioSource PitchSourceA;
        [SerializeField] private AudioSource PitchSourceB;
        [SerializeField] private AudioSource RadioSfx;

        [SerializeField] private BoxCollider InteractColliderDial;
        [SerializeField] private BoxCollider InteractColliderButton;

        [SerializeField] private Renderer LampRenderer;
        [SerializeField] private Material GreenLightMaterial;
        [SerializeField] private AudioClip CompletionSound;

        [SerializeField] private AudioClip ButtonSound;
        [SerializeField] private List<AudioClip> DialTwistSounds;

        [SerializeField] private Light SmallLampLight;

        public UnityEvent CompletionHostEvent;


        private float RadioPitchA = 1f;
        private float RadioPitchB = 1f;
        /// <summary>
        /// Both range from 0 to 11 and are changed only on the server; client copies keep their
        /// defaults.
        /// </summary>
        private int DialState = 0;
        private int CorrectDialState = 0;
        private bool ValuesSet = false;
        private bool Completed = false;

        private void Awake()
        {
            // Values are picked five seconds after Awake. Every instance, including clients, sends
            // the ServerRpc; only the first request rolls them.
            StartCoroutine(DelayCoroutine());
            return;
        }

        [ServerRpc(RequireOwnership = false)]
        private void SetRadioValuesServerRpc()
        {
            // Later requests get the values already rolled, so the dial progress is kept.
            if (ValuesSet) { SetRadioValuesClientRpc(DialState, CorrectDialState); return; }
            ValuesSet = true;
            // The int overload excludes 12, giving positions 0 to 11; the two rolls can be equal,
            // so the dial may start on the target.
            DialState = UnityEngine.Random.Range(0, 12);
            CorrectDialState = UnityEngine.Random.Range(0, 12);

            SetRadioValuesClientRpc(DialState, CorrectDialState);
            return;
        }

        private IEnumerator DelayCoroutine()
        {
            yield return new WaitForSeconds(5);
            SetRadioValues();
        }

        private void SetRadioValues()
        {
            SetRadioValuesServerRpc();
        }

        [ClientRpc]
        private void SetRadioValuesClientRpc(int dialState, int correctDialState) 
        {
            // A random twist clip plays on every broadcast, including the first roll.
            int SoundToPlay = UnityEngine.Random.Range(0, DialTwistSounds.Count);
            RadioSfx.PlayOneShot(DialTwistSounds[SoundToPlay]);
            // Each position is 30 degrees, so twelve steps make a full turn; position 4 sits at
            // 120 degrees around Y.
            int TargetRotation = 30 * dialState;
            // Pitch rises by 1/12 per step from 0.5, so position 6 gives 1.0 and position 11 about
            // 0.917; equal states give equal pitches, which is the cue the player tunes by.
            float TargetPitchA = 0.5f + (1f / 12) * dialState;
            float TargetPitchB = 0.5f + (1f / 12) * correctDialState;

            Quaternion TargetRotationQ = Quaternion.Euler(0, TargetRotation, 0);

            DialTransform.rotation = TargetRotationQ;
            PitchSourceA.pitch = TargetPitchA; 
            PitchSourceB.pitch = TargetPitchB;
            return;
        }

        public void IncreaseRadio()
        {
            CorrectDialStateServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void CorrectDialStateServerRpc()
        {
            // Wraps 11 back to 0, matching the full turn of the dial.
            if (DialState < 11)
            {
                DialState += 1;
            }
            else
            {
                DialState = 0;
            }

            SetRadioValuesClientRpc(DialState, CorrectDialState);
            return;
        }

        public void ConfirmState()
        {
            // The button sound plays only on the pressing client, whether or not the confirm
            // succeeds.
            RadioSfx.PlayOneShot(ButtonSound);
            CompleteRadioTaskServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void CompleteRadioTaskServerRpc()
        {
            // A wrong confirm does nothing and gives no feedback. A second successful confirm
            // does nothing either, so the host event fires once.
            if (DialState == CorrectDialState && !Completed)
            {
                Completed = true;
                CompletionHostEvent.Invoke();
                CompleteRadioTaskClientRpc();
            }
            return;
        }

        [ClientRpc]
        private void CompleteRadioTaskClientRpc()
        {
            // Disabling both colliders stops further dial and button presses; the tone sources are
            // muted by volume rather than stopped.
            InteractColliderDial.enabled = false;
            InteractColliderButton.enabled = false;
            PitchSourceA.volume = 0f;
            PitchSourceB.volume = 0f;
            LampRenderer.material = GreenLightMaterial;
            RadioSfx.PlayOneShot(CompletionSound);
            SmallLampLight.color = Color.green;
            return;
        }
    }
}
