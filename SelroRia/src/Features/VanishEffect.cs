/*
 * Fades a mesh by writing the "_AlphaCutoff" float on its materials. It does this either every
 * frame from the distance between the audio listener and CheckSourceTransform, or as a timed lerp
 * over ManualVanishTime started by MakeVisible or MakeInvisible. Trigger callbacks for
 * "Player"-tagged colliders set Active, which gates the per-frame distance update.
 * UseOnTriggerStay chooses whether entering or staying in the trigger sets it, while exiting
 * always clears it. InverseEffect swaps the distance bounds once at Awake.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace SelroRia.Features
{
    class VanishEffect : MonoBehaviour
    {
        public float MinDistance;
        public float MaxDistance;
        public float MinAlpha;
        public float MaxAlpha;
        public float ManualVanishTime;
        private float ManualAlpha;
        public bool AutoVanish;
        public bool InverseEffect;

        public float CurrentAlpha;

        public Transform CheckSourceTransform;
        public MeshRenderer MeshRenderer;
        public SkinnedMeshRenderer SkinnedMeshRenderer;

        private bool Active = false;
        public bool UseOnTriggerStay = false;

        void Awake()
        {
            // The formula in UpdateVisibility divides by MinDistance - MaxDistance, so swapping
            // the bounds reverses which distance end maps to high alpha.
            if (InverseEffect)
            {
                float oldMin = MinDistance;
                float oldMax = MaxDistance;
                MaxDistance = oldMin;
                MinDistance = oldMax;
            }
        }

        void OnTriggerEnter(Collider other)
        {
            if (!UseOnTriggerStay && other.tag == "Player") Active = true;
            
        }

        void OnTriggerExit(Collider other)
        {
            // Clearing Active freezes the cutoff at its last value rather than resetting it.
            if (other.tag == "Player") Active = false;
        }

        void OnTriggerStay(Collider other)
        {
            if (UseOnTriggerStay && other.tag == "Player")
            {
                Active = true;
            }
        }

        void Update()
        {
            if (Active) UpdateVisibility();
        }

        void UpdateVisibility()
        {
            if (AutoVanish)
            {
                float distance = Vector3.Distance(StartOfRound.Instance.audioListener.transform.position, CheckSourceTransform.position);
                // For example, with MinDistance 2, MaxDistance 10 and distance 6: (6 - 10) / (2 -
                // 10) + 0.05 = 0.55. That is then clamped into MinAlpha..MaxAlpha; at MaxDistance
                // the raw value is 0.05 and at MinDistance it is 1.05.
                float alpha = Mathf.Clamp((distance - MaxDistance) / (MinDistance - MaxDistance) + 0.05f, MinAlpha, MaxAlpha);
                CurrentAlpha = alpha;

                if (MeshRenderer != null)
                {
                    foreach (Material mat in MeshRenderer.materials)
                    {
                        mat.SetFloat("_AlphaCutoff", alpha);
                    }
                }

                if (SkinnedMeshRenderer != null)
                {
                    // The skinned renderer gets only its single material property, while the mesh
                    // renderer above gets every material.
                    SkinnedMeshRenderer.material.SetFloat("_AlphaCutoff", alpha);
                }
            }
        }

        /// <summary>
        /// Lerp clamps t / duration, so the last pass writes exactly endAlpha. A duration of zero
        /// or less skips the loop and writes nothing.
        /// </summary>
        IEnumerator ChangeVisibilityCoroutine(float startAlpha, float endAlpha, float duration)
        {
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                ManualAlpha = Mathf.Lerp(startAlpha, endAlpha, t / duration);

                // Only MeshRenderer.material is set here, not every entry of materials as in
                // UpdateVisibility.
                if (MeshRenderer != null)            MeshRenderer.material.SetFloat("_AlphaCutoff", ManualAlpha);
                if (SkinnedMeshRenderer != null)     SkinnedMeshRenderer.material.SetFloat("_AlphaCutoff", ManualAlpha);
                yield return 0;
            }
            yield return 0;
        }

        public void MakeVisible()
        {
            StartCoroutine(ChangeVisibilityCoroutine(MinAlpha, MaxAlpha, ManualVanishTime));
        }

        public void MakeInvisible()
        {
            StartCoroutine(ChangeVisibilityCoroutine(MaxAlpha, MinAlpha, ManualVanishTime));
        }
    }
}
