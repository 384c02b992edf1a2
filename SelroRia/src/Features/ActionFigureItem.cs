/*
 * Network behaviour that, on Awake, caches the GrabbableObject, BoxCollider and Animator found on
 * its own game object, and holds a figure id and a fixed health of 4.
 */
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class ActionFigureItem : NetworkBehaviour
    {
        public GrabbableObject GrabbableObject;
        public BoxCollider Collider;

        public int ActionFigureId;
        public Animator Animator;

        private void Awake()
        {
            GrabbableObject = GetComponent<GrabbableObject>();
            Collider = GetComponent<BoxCollider>();
            Animator = GetComponent<Animator>();
        }

        public readonly int Health = 4;
    }
}
