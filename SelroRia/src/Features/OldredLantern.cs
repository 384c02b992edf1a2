/*
 * A networked lantern that drives a repeating brightness cycle on HDRP lights through
 * self-restarting coroutines. On the server it also rolls at fixed intervals for a short blink
 * that runs on clients. Awake starts the normal cycle, and SetEclipsedLighting swaps in a red tint
 * and a faster on/off cycle. Both cycles share LightValue, LightTimeOff and LightTimeFull, so
 * their progress carries over when one replaces the other.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Features
{
    internal class OldredLantern : NetworkBehaviour
    {
        public float LightDuration = 80;
        public float LightFullSeconds = 20;
        public float LightOffSeconds = 20;
        public float RandomDelay = 4;
        public float BlinkChance = 0.1f;
        public float BlinkInterval = 1f;

        public List<HDAdditionalLightData> Lights;
        public List<Light> LightComponents;

        private float LightValue = 1f;
        private float LightFadeRate = 0f;
        private float LightTimeFull = 0f;
        private float LightTimeOff = 0f;

        public bool Eclipsed;
        public AudioSource AudioSource;
        public List<AudioClip> FlickerAudioClips;

        private float BlinkTime = 0f;
        private Coroutine LightCoroutine;

        private void Awake()
        {
            // Dimming speed per second, so fading from 1 to 0 takes LightDuration seconds; with 80
            // the rate is 0.0125.
            LightFadeRate = 1f / LightDuration;
            // Adds between 0 and RandomDelay seconds to the first phase (20 becomes somewhere in
            // 20–24), so separate lanterns start dimming at different moments.
            LightOffSeconds += Random.Range(0, RandomDelay);
            LightCoroutine = StartCoroutine(LightBrightenCoroutine());
        }

        // Update is called once per frame
        void Update()
        {
            if (IsServer)
            {
                // Only the server counts time and rolls. With the defaults, one roll each second
                // at 0.1 gives about one blink every ten seconds.
                if (BlinkTime < BlinkInterval)
                {
                    BlinkTime += Time.deltaTime;
                }
                else
                {
                    // Resetting to zero rather than subtracting the interval drops any overshoot
                    // past BlinkInterval.
                    BlinkTime = 0;
                    if (Random.Range(0f, 1f) < BlinkChance)
                        BlinkLightClientRpc();
                }
            }
        }

        /// <summary>
        /// Waits <see cref="LightOffSeconds"/> seconds at full light, dims over <see cref="LightDuration"/> seconds, stays dark for <see cref="LightFullSeconds"/> seconds, then restarts at full light
        /// </summary>
        /// <returns></returns>
        IEnumerator LightBrightenCoroutine()
        {
            var cycleDone = false;
            LightValue = 1f;
            foreach (var light in Lights)
            {
                light.lightDimmer = LightValue;
                light.volumetricDimmer = LightValue;
            }

            // Each frame advances exactly one phase in order: hold, dim, dark, reset.
            while (!cycleDone)
            {
                //Light Off
                if (LightTimeOff < LightOffSeconds)
                {
                    LightTimeOff += Time.deltaTime;
                }
                //Dimming
                else if (LightValue > 0)
                {
                    // The last step can push LightValue a little below zero, which then ends the
                    // dimming branch.
                    LightValue -= Time.deltaTime * LightFadeRate;
                    foreach (var light in Lights)
                    {
                        light.lightDimmer = LightValue;
                        light.volumetricDimmer = LightValue;
                    }
                }
                //Light Full
                else if (LightTimeFull < LightFullSeconds)
                {
                    LightTimeFull += Time.deltaTime;
                }
                else
                {
                    // Clearing the shared timers here lets the next cycle, or the eclipsed cycle,
                    // start its phases from zero.
                    LightValue = 1;
                    LightTimeOff = 0;
                    LightTimeFull = 0;
                    cycleDone = true;
                }

                foreach (var light in Lights)
                {
                    light.lightDimmer = LightValue;
                    light.volumetricDimmer = LightValue;
                }

                yield return null;
            }

            // After the loop this is always true. The stored handle is replaced so
            // SetEclipsedLighting stops the coroutine that is actually running.
            if (cycleDone)
                LightCoroutine = StartCoroutine(LightBrightenCoroutine());

            yield return null;
        }

        public void SetEclipsedLighting()
        {
            // Stops the running cycle through its handle and runs the eclipsed cycle in its place.
            StopCoroutine(LightCoroutine);
            // The timers are not reset here, so the eclipsed cycle picks up from wherever the
            // normal cycle had reached.
            LightCoroutine = StartCoroutine(EclipsedLightCoroutine());

            var color = new Color(0.7264151f, 0.2706924f, 0.2706924f);
            foreach (var light in LightComponents)
            {
                light.color = color;
            }
        }

        IEnumerator EclipsedLightCoroutine()
        {
            var flickerThisTime = false;
            while (!flickerThisTime)
            {
                // Quarter-length phases: with 20-second settings, the light holds its current
                // value up to 5 s, goes dark for 5 s, then snaps to full. If LightTimeOff is
                // already 15, it goes straight to dark.
                if (LightTimeOff < LightOffSeconds / 4)
                    LightTimeOff += Time.deltaTime;
                else if (LightTimeFull < LightFullSeconds / 4)
                {
                    LightValue = 0;
                    LightTimeFull += Time.deltaTime;
                }
                else
                {
                    LightValue = 1;
                    LightTimeOff = 0;
                    LightTimeFull = 0;
                    flickerThisTime = true;
                }

                foreach (var light in Lights)
                {
                    light.lightDimmer = LightValue;
                    light.volumetricDimmer = LightValue;
                }

                yield return null;
            }

            if (flickerThisTime)
                LightCoroutine = StartCoroutine(EclipsedLightCoroutine());

            yield return null;
        }

        [ClientRpc]
        void BlinkLightClientRpc()
        {
            StartCoroutine(BlinkCoroutine());
        }

        IEnumerator BlinkCoroutine()
        {
            float blinkTime = 0;

            //set off light
            foreach (var light in LightComponents)
            {
                // Disabling the Light components is separate from the dimmer values, so a blink
                // shows even mid-fade and the running cycle is unaffected.
                light.enabled = false;
            }

            //pick random AudioClip and play it
            var clipIndex = Random.Range(0, FlickerAudioClips.Count);
            AudioSource.PlayOneShot(FlickerAudioClips[clipIndex]);

            // Lights stay off for about 0.14 s of frame time, and always for at least one frame.
            while (blinkTime < 0.14f)
            {
                blinkTime += Time.deltaTime;
                yield return null;
            }

            //set on light
            foreach (var light in LightComponents)
            {
                light.enabled = true;
            }

            yield return null;
        }
    }
}
