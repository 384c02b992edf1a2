/*
 * Marks an object for the MassMaterialReplacer with the same Id and holds the event and light
 * values that replacer applies.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Features
{
    internal class MaterialReplacer : MonoBehaviour 
    {     
        public int Id;
        public UnityEvent ReplaceEvent;
        public Light Light;
        public HDAdditionalLightData LightData;

        public float Temperature;
        public float Range;
        public float Intensity;
        public Color Color;

        public bool InvokeEvent = false;

    }
}
