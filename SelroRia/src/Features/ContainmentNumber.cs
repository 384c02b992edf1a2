/*
 * Shows a number by applying the texture at that index of Numbers to the renderer's base color
 * map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SelroRia.Features
{
    internal class ContainmentNumber : MonoBehaviour
    {
        public List<Texture2D> Numbers;
        public MeshRenderer Renderer;

        public void SetNumber(int number)
        {
            Renderer.material.SetTexture("_BaseColorMap", Numbers[number]);
        }
    }
}
