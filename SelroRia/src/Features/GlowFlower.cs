/*
 * Makes an object glow when touched. A player entering the trigger starts the glow, and an enemy
 * does too if CanEnemiesTrigger is set. The coroutine plays the particles and, for Duration
 * seconds, drives _EmissiveColor on one material slot of whichever renderers are assigned,
 * following AnimationCurve. CanInteract blocks new trigger entries until one second after the
 * curve ends. With UseManualTrigger set, trigger entries are ignored and only Glow starts it.
 */
using System.Collections;
using UnityEngine;

namespace SelroRia.Features
{
    internal class GlowFlower : MonoBehaviour
    {

        public ParticleSystem ParticleSystem;
        public float EmissionIntensityTarget = 6f;
        private float CurrentEmissionIntensity = 0f;
        private bool CanInteract = true;
        public MeshRenderer Renderer;
        public SkinnedMeshRenderer SkinnedRenderer;
        public AnimationCurve AnimationCurve;
        public int materialEntry;
        public float Duration;

        public bool UseManualTrigger = false;
        public bool CanEnemiesTrigger = false;

        private void OnTriggerEnter(Collider other)
        {
            if (!UseManualTrigger)
            {
                if (other.tag == "Player")
                    if (CanInteract)
                    {
                        StartCoroutine(GlowCoroutine());
                    }
                if (other.tag == "Enemy" && CanEnemiesTrigger)
                    if (CanInteract)
                    {
                        StartCoroutine(GlowCoroutine());
                    }
            }
        }

        /// <summary>
        /// Starts the glow without checking CanInteract, so repeated calls run overlapping
        /// coroutines.
        /// </summary>
        public void Glow()
        {
            StartCoroutine(GlowCoroutine());
        }

        IEnumerator GlowCoroutine()
        {
            CanInteract = false;
            float time = 0.0f;
            ParticleSystem?.Play();

            while (time < Duration)
            {
                time += Time.deltaTime;
                float animationProgress = AnimationCurve.Evaluate(time / Duration);
                
                // A curve value of 0.5 with target 6 gives intensity 3, so the color becomes white
                // times 3.
                CurrentEmissionIntensity = animationProgress * EmissionIntensityTarget;
                
                Renderer?.materials[materialEntry].SetColor("_EmissiveColor", Color.white * CurrentEmissionIntensity);
                SkinnedRenderer?.materials[materialEntry].SetColor("_EmissiveColor", Color.white * CurrentEmissionIntensity);
                yield return 0;
            }
            
            
            // This extra second keeps the trigger locked after the glow ends.
            yield return new WaitForSeconds(1f);
            CanInteract = true;
        }
    }
}
