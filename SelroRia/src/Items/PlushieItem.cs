/*
 * Drives a grabbable plushie that mirrors its held state into an animator, plays idle animations
 * and makes noise when used. On spawn the server picks a personality index once and pushes it to
 * clients by client RPC, while clients ask the server to resend it. Only the server times idle
 * animations and broadcasts the chosen trigger. Activation draws a clip, loudness and pitch from a
 * seeded random source, plays near and far audio, and reports the noise to the walkie-talkie and
 * round noise systems.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Items
{
    class PlushieItem : GrabbableObject
    {
        public AudioSource noiseAudio;

        public AudioSource noiseAudioFar;

        [Space(3f)]
        public AudioClip[] noiseSFX;

        public AudioClip[] noiseSFXFar;

        [Space(3f)]
        public float noiseRange;
        public float maxLoudness;
        public float minLoudness;
        public float minPitch;
        public float maxPitch;

        /// <summary>
        /// Seeded from the map seed plus 85, so instances seeded from the same map seed give the
        /// same sequence of draws.
        /// </summary>
        private System.Random noisemakerRandom;
        public Animator triggerAnimator;

        [Header("Plushie stuff")]
        public List<string> Personalities;
        public List<string> IdleAnimationStrings;
        /// <summary>
        /// -1 means no personality has been chosen yet; both the spawn path and
        /// UpdatePersonalityServerRpc test for it.
        /// </summary>
        private int Personality = -1;

        private float IdleAnimationTime;
        public float IdleAnimationTimer = 12;

        public override void Start()
        {
            base.Start();
            this.noisemakerRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 85);

        }

        public override void Update()
        {
            base.Update();
            if (isHeld)
            {
                // Writes the bool only when it differs, so the parameter changes once per pickup
                // or drop rather than every frame.
                if (!triggerAnimator.GetBool("held"))
                {
                    triggerAnimator.SetBool("held", true);
                }
            }
            else
            {
                if (triggerAnimator.GetBool("held"))
                {
                    triggerAnimator.SetBool("held", false);
                }
            }
            // Only the server runs the timer, so one animation choice is made and broadcast. With
            // the default of 12, a trigger fires about every 12 seconds of lying unheld, and the
            // firing frame resets the count to zero.
            if (IsServer && !isHeld)
            {
                if (IdleAnimationTime < IdleAnimationTimer)
                {
                    IdleAnimationTime+= Time.deltaTime;
                }
                else
                {
                    IdleAnimationTime = 0;
                    PlayIdleAnimation();
                }
            }
            
        }
        private void PlayIdleAnimation()
        {
            // Integer Range excludes its upper bound, so index runs from 0 to Count minus 1.
            int index = UnityEngine.Random.Range(0, IdleAnimationStrings.Count);
            string animationName = IdleAnimationStrings[index];
            PlayIdleAnimationClientRpc(animationName);
        }

        [ClientRpc]
        private void PlayIdleAnimationClientRpc(string animationString)
        {
            triggerAnimator.SetTrigger(animationString);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            if (base.IsServer)
            {
                // A second spawn on the server keeps the personality it already has.
                if(Personality == -1)
                {
                    int index = UnityEngine.Random.Range(0, Personalities.Count);
                    Personality = index;
                    UpdatePersonalityClientRpc(index);
                }
            }
            else
            {
                // Clients that spawn after the server's broadcast request the value again.
                UpdatePersonalityServerRpc();
            }
        }

        public override void EquipItem()
        {
            base.EquipItem();
        }
        public override void DiscardItem()
        {
            base.DiscardItem();
        }
        public override void PocketItem()
        {
            base.PocketItem();
        }

        [ServerRpc(RequireOwnership = false)]
        private void UpdatePersonalityServerRpc()
        {
            // Before a choice exists it stays silent, since the server's spawn path will broadcast
            // once it picks.
            if(Personality != -1)
            UpdatePersonalityClientRpc(Personality);
        }

        [ClientRpc]
        private void UpdatePersonalityClientRpc(int personality)
        {
            Personality = personality;
            triggerAnimator.SetInteger("personality", personality);

        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (GameNetworkManager.Instance.localPlayerController != null)
            {

                int clipIndex = this.noisemakerRandom.Next(0, this.noiseSFX.Length);
                // Next excludes its upper bound: with minLoudness 0.6 and maxLoudness 1.0 it draws
                // 60 to 99, giving loudness 0.60 to 0.99; pitch is drawn the same way.
                float loudness = this.noisemakerRandom.Next((int)(this.minLoudness * 100f), (int)(this.maxLoudness * 100f)) / 100f;
                float pitch = this.noisemakerRandom.Next((int)(this.minPitch * 100f), (int)(this.maxPitch * 100f)) / 100f;
                this.noiseAudio.pitch = pitch;
                this.noiseAudio.PlayOneShot(this.noiseSFX[clipIndex], loudness);
                if (this.noiseAudioFar != null)
                {
                    this.noiseAudioFar.pitch = pitch;
                    // Reuses the near clip index, so noiseSFXFar needs at least as many clips as
                    // noiseSFX.
                    this.noiseAudioFar.PlayOneShot(this.noiseSFXFar[clipIndex], loudness);
                }
                if (this.triggerAnimator != null)
                {
                    this.triggerAnimator.SetTrigger("playAnim");
                }
                
                WalkieTalkie.TransmitOneShotAudio(this.noiseAudio, this.noiseSFX[clipIndex], loudness);
                RoundManager.Instance.PlayAudibleNoise(base.transform.position, this.noiseRange, loudness, 0, this.isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
                // With minLoudness at 0.6 or more every squeak is at least that loud, so the
                // holder's loud-noise timer is reset.
                if (this.minLoudness >= 0.6f && this.playerHeldBy != null)
                {
                    this.playerHeldBy.timeSinceMakingLoudNoise = 0f;
                }
                
            }
        }


    }

}
