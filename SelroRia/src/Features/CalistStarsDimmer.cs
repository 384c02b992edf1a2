/*
 * On Awake, swaps the renderer's material to DimStarsMaterial when the plugin's motion-sickness
 * setting returns true. Otherwise the material is left unchanged.
 */
using UnityEngine;

namespace SelroRia.Features;

class CalistStarsDimmer : MonoBehaviour
{
    public MeshRenderer Renderer;
    public Material DimStarsMaterial;

    void Awake()
    {
        CheckDimStars();
    }

    void CheckDimStars()
    {
        if (SelroRiaPlugin.GetMotionSicknessValue())
        {
            Renderer.material = DimStarsMaterial;
        }
    }
}
