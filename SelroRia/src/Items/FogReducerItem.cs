/*
 * Toggles a held item that grows a local fog volume while on and shrinks it while off, and shows
 * the item on the ship's radar while active. Activation and pocketing both route through
 * EnableFogReducer, which sets the animator flag, radar dot, sounds, particles and
 * FogReducerEnabled. Update reads that flag every frame and eases the cube size toward its maximum
 * or zero. RadarVisible records whether the radar target was added, so it is removed at most once.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Items
{
    internal class FogReducerItem : GrabbableObject
    {
        public bool RadarVisible = false;
        public GameObject RadarDot;
        public bool FogReducerEnabled = false;
        public AudioSource ReducerLoopSfx;
        public AudioSource ReducerSfx;
        public ParticleSystem DeFogParticles;
        public AudioClip ReducerEnableClip;
        public AudioClip ReducerDisableClip;
        public float FogReducerDistance = 0f;
        public float FogReducerDistanceMax = 90f;
        public Animator FogReducerAnimator;
        public LocalVolumetricFog LocalFog;
        private Vector3 FogSize = Vector3.zero;

        public override void Start()
        {
            base.Start();
            // The volume starts off; Update turns it on at the first frame the reducer is enabled.
            LocalFog.enabled = false;
        }

        public override void Update()
        {
            base.Update();
            // setting the fog reducer distance
            if (FogReducerEnabled == true)
            {
                if (LocalFog.enabled == false)
                {
                    LocalFog.enabled = true;
                }
                // Lerp with deltaTime*0.2 closes a small fraction of the gap each frame; at 60
                // fps, 0.2/60 ≈ 0.0033, so starting from 0 the first step is about 0.3 toward 90.
                FogReducerDistance = Mathf.Lerp(FogReducerDistance, FogReducerDistanceMax, Time.deltaTime * 0.2f);
            }
            else
            {
                // The volume is switched off only once its size drops below 0.5, so the shrink
                // stays visible; the check uses last frame's size.
                if (LocalFog.enabled == true && FogReducerDistance < 0.5f)
                {
                    LocalFog.enabled = false;
                }
                // Shrinks faster than it grows (0.5 vs 0.2) and never reaches exactly 0, but
                // passes below the 0.5 cutoff.
                FogReducerDistance = Mathf.Lerp(FogReducerDistance, 0f, Time.deltaTime * 0.5f);
            }
            // The same value is used on all three axes, giving a cube.
            FogSize.x = FogReducerDistance;
            FogSize.y = FogReducerDistance;
            FogSize.z = FogReducerDistance;
            LocalFog.parameters.size = FogSize;
        }


        void OnEnable()
        {
        }
        void OnDisable()
        {
            // Removes the radar target only if it was added.
            if (RadarVisible)
            {
                RemoveReducerFromRadar();
            }
        }
        private void RemoveReducerFromRadar()
        {
            StartOfRound.Instance.mapScreen.RemoveTargetFromRadar(transform);
        }
        private void AddReducerToRadar()
        {
            // A non-empty name returned by the radar replaces the child scan node's header.
            string radarName = StartOfRound.Instance.mapScreen.AddTransformAsTargetToRadar(transform, "Clear skies", true);
            if (!string.IsNullOrEmpty(radarName))
            {
                gameObject.GetComponentInChildren<ScanNodeProperties>().headerText = radarName;
            }
            StartOfRound.Instance.mapScreen.SyncOrderOfRadarBoostersInList();
        }

        public void EnableFogReducer(bool enable)
        {
            FogReducerAnimator.SetBool("enabled", enable);
            RadarDot.SetActive(enable);
            FogReducerEnabled = enable;

            if (enable == true)
            {
                AddReducerToRadar();
                ReducerLoopSfx.Play();
                ReducerSfx.PlayOneShot(ReducerEnableClip);
                DeFogParticles.Play();
            }
            else
            {
                // The guard avoids removing a radar target that was never added.
                if (RadarVisible) RemoveReducerFromRadar();
                ReducerLoopSfx.Stop();
                ReducerSfx.PlayOneShot(ReducerDisableClip);
                DeFogParticles.Stop();
            }
            // Assigned last, so the guard above sees the previous state.
            RadarVisible = enable;
        }
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // The used flag alone decides on or off.
            EnableFogReducer(used);
        }

        public override void PocketItem()
        {
            base.PocketItem();
            // Pocketing clears the use flag and switches the reducer off, so a stowed item stops
            // clearing fog and leaves the radar.
            isBeingUsed = false;
            EnableFogReducer(false);
        }
    }
}
