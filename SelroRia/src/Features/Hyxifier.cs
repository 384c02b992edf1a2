/*
 * Invokes Event when the current level's scene name is "HyxScene" and InverseEvent otherwise. It
 * runs once in Awake, on each peer separately, since nothing here is networked.
 */
using UnityEngine.Events;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class Hyxifier : MonoBehaviour
    {
        public UnityEvent Event;
        public UnityEvent InverseEvent;
        
        void Awake()
        {
            bool isHyxScene = false;
            var level = RoundManager.Instance.currentLevel;
            if (level.sceneName == "HyxScene")
            {
                isHyxScene = true;
            }

            if (isHyxScene)
                Event.Invoke();
            else
                InverseEvent.Invoke();
        }
    }
}
