/*
 * Makes lights from a pool glow in turn along an animation curve. Awake dims every light and
 * starts a picking loop. After GlowInterval the loop moves up to GlowAmount random lights from
 * Lights into LightsGlowing, starting a glow coroutine for each with a staggered delay, then waits
 * GlowDuration and starts itself again. Lights therefore shrinks as lights are used and is
 * refilled from LightsGlowing once empty, so no light is picked again until the whole pool has
 * glowed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Features
{
    internal class RandomLightGlower : MonoBehaviour
    {
        public List<HDAdditionalLightData> Lights;
        private List<HDAdditionalLightData> LightsGlowing;
        public AnimationCurve GlowCurve;
        public int GlowAmount;
        public float GlowInterval = 2f;
        public float GlowIntervalDelay = 2f;
        public float GlowIntervalDelayRandomiser = 1f;
        public float GlowDuration = 4f;
        public float FadeDistance = 15f;

        private void Awake()
        {
            foreach (HDAdditionalLightData light in Lights)
            {
                // Idle lights stay dark until a glow coroutine raises their dimmers.
                light.lightDimmer = 0f;
                light.volumetricDimmer = 0f;
                light.fadeDistance = 0f;
            }
            LightsGlowing = new List<HDAdditionalLightData>();
            StartCoroutine(PickLightCoroutine());
        }

        private IEnumerator PickLightCoroutine()
        {
            yield return new WaitForSeconds(GlowInterval);
            for (int i = 0; i < GlowAmount; i++)
            {
                if (Lights.Count > 0)
                {
                    int lightIndex = Random.Range(0, Lights.Count);
                    LightsGlowing.Add(Lights[lightIndex]);
                    StartCoroutine(GlowLightCoroutine(Lights[lightIndex]));
                    Lights.Remove(Lights[lightIndex]);
                    float extraDelay = Random.Range(0f, GlowIntervalDelayRandomiser);
                    yield return new WaitForSeconds(GlowIntervalDelay + extraDelay);
                }
                else
                {
                    // An empty pool spends that iteration on the refill without lighting anything,
                    // so that round glows one light fewer.
                    Lights.AddRange(LightsGlowing);
                    LightsGlowing.Clear();
                }
            }
            yield return new WaitForSeconds(GlowDuration);
            StartCoroutine(PickLightCoroutine());
        }

        private IEnumerator GlowLightCoroutine(HDAdditionalLightData light)
        {
            // Each glow starts GlowInterval after its pick and then runs for GlowDuration seconds.
            // E.g. with GlowDuration 4, at t = 2 the curve is sampled at 0.5 and the volumetric
            // dimmer gets 0.46 of that value.
            yield return new WaitForSeconds(GlowInterval);
            float t = 0f;
            light.fadeDistance = FadeDistance;
            while (t < GlowDuration)
            {
                t += Time.deltaTime;
                float lerpTime = t / GlowDuration;
                float lerpCurved = GlowCurve.Evaluate(lerpTime);
                light.lightDimmer = lerpCurved;
                light.volumetricDimmer = 0.46f * lerpCurved;
                yield return null;
            }
            // Fade distance returns to the idle 0 that Awake uses; the dimmers keep the curve's
            // last sample.
            light.fadeDistance = 0f;
        }
    }
}
