/*
 * Toggles the "dimmer" bool on an assigned Animator to dim the lights or restore them.
 */
using UnityEngine;

namespace SelroRia.Features;
internal class LightDimmer : MonoBehaviour
{
    public Animator Dimmer;

    public void DimLights(bool dim)
    {
        Dimmer.SetBool("dimmer", dim);
    }
}
