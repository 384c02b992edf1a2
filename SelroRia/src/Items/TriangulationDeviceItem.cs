/*
 * Makes a held device beep and flash a lamp more often the closer it gets to a TriangulationSpot.
 * Grabbing or equipping starts a search that locks onto a spot and caches its position, while
 * dropping or pocketing clears both. While searching, Update adds each frame's time toward a
 * distance-based interval; once the interval is reached, it starts a beep-and-flash coroutine and
 * resets the count.
 */
using System.Collections.Generic;
using UnityEngine;
using SelroRia.Features;

namespace SelroRia.Items
{
    class TriangulationDeviceItem : GrabbableObject
    {
        /// <summary>
        /// Update beeps only when Searching and TriangulationSpotFound are both true, and
        /// StartSearchingWithDevice sets them together.
        /// </summary>
        bool Searching = false;
        bool TriangulationSpotFound = false;
        public TriangulationSpot Spot;
        /// <summary>
        /// Cached once when the search starts, so a spot that moves afterwards is still measured at
        /// its old position.
        /// </summary>
        Vector3 SpotLocation; 

        public AudioSource TriangulationSfx;
        public AudioClip TriangulationSfxClip;
        public float SearchTimerMin = 0.2f;
        public float SearchTimerMultiplier = 4;
        public MeshRenderer LampRenderer;
        public Material LedMaterialOn;
        public Material LedMaterialOff;
        public AnimationCurve BeepSpeedCurve;

        /// <summary>
        /// Seconds since the last beep. Stopping a search leaves it untouched, so time gathered
        /// before a drop carries into the next search.
        /// </summary>
        private float BeepTime;
        public override void GrabItem()
        {
            base.GrabItem();
            StartSearchingWithDevice(true);
        }
        public override void EquipItem()
        {
            base.EquipItem();
            StartSearchingWithDevice(true);
        }
        public override void DiscardItem()
        {
            base.DiscardItem();
            StartSearchingWithDevice(false);
        }
        public override void PocketItem()
        {
            base.PocketItem();
            StartSearchingWithDevice(false);
        }

        public override void Update()
        {
            base.Update();
            if(Searching)
            {
                if (TriangulationSpotFound && Spot != null)
                    {
                    // An occupied spot silences the beeping. BeepTime keeps its value until the
                    // spot frees up.
                    if(Spot.IsOccupied)
                    {
                        return;
                    }
                    float distance = Vector3.Distance(transform.position, SpotLocation);

                    // The interval grows linearly with distance. With min 0.2 and multiplier 4, 20
                    // m gives 0.2 * (20 / 4) = 1 s; at 0 m the device beeps every frame.
                    float beepTimer = SearchTimerMin * (distance / SearchTimerMultiplier);
                    if (BeepTime < beepTimer)
                    {
                        BeepTime += Time.deltaTime;
                    }
                    else
                    {
                        // Each beep runs its own coroutine. When the interval is under 0.1 s,
                        // several can overlap, and the lamp turns off as soon as any one of them
                        // finishes.
                        StartCoroutine(DistanceBeepCoroutine());
                        BeepTime = 0;
                    }
                    

                }
            }
          
        }

        private void StartSearchingWithDevice(bool search)
        {
            Searching = search;
            if(search)
            {
                if(Spot == null)
                {
                    // Takes whichever TriangulationSpot Unity finds first; when the scene has
                    // none, the device stays silent.
                    if(FindAnyObjectByType<TriangulationSpot>())
                    Spot = FindAnyObjectByType<TriangulationSpot>();
                }
                if (Spot != null)
                {
                    SpotLocation = Spot.transform.position;
                    TriangulationSpotFound = true;
                }
            }
            else
            {
                // Clearing Spot makes the next search look it up again.
                Spot = null;
                SpotLocation = Vector3.zero;
                Searching = false;
                TriangulationSpotFound = false;
            }
        }

        private System.Collections.IEnumerator DistanceBeepCoroutine()
        {
            // The lamp stays lit for 0.1 s per beep.
            LampRenderer.material = LedMaterialOn;
            TriangulationSfx.PlayOneShot(TriangulationSfxClip);
            yield return new WaitForSeconds(0.1f);
            LampRenderer.material = LedMaterialOff;

        }

    }
}
