/*
 * Reports a thumper's death to the scene's Exterminator, found on each call, and does nothing if
 * none exists.
 */
using UnityEngine;

namespace DilapidatedManor.Features
{
    internal class SkinnedThumperDeath : MonoBehaviour
    {
        private Exterminator Exterminator;

        public void ThumperKilled()
        {
            Exterminator = FindAnyObjectByType<Exterminator>();
            if (Exterminator != null) Exterminator.IncreaseThumperCount();
        }
    }
}
