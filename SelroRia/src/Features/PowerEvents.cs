/*
 * Runs a delayed event, and each public call starts its own independent coroutine. After Delay
 * seconds it either flickers the lights or switches power off permanently. In the second case it
 * can also show the radiation warning DelayBeforeRadiationMessage seconds after that.
 */
using System.Collections;
using UnityEngine;

namespace SelroRia.Features;

internal class PowerEvents : MonoBehaviour
{
    public float Delay = 0.1f;
    public float DelayBeforeRadiationMessage = 0.75f;
    public bool DisplayRadiationMessage;

    public void FlickerLights()
    {
        StartCoroutine(EventDelayCoroutine(true));
    }

    public void ApparatusEventEffect()
    {
        StartCoroutine(EventDelayCoroutine(false));
    }

    private IEnumerator EventDelayCoroutine(bool flicker)
    {
        yield return new WaitForSeconds(Delay);
        if (flicker)
        {
            RoundManager.Instance.FlickerLights(false, false);
        }
        else
        {
            RoundManager.Instance.SwitchPower(false);
            RoundManager.Instance.powerOffPermanently = true;
            // The radiation delay counts from the power switch-off, not from the call.
            yield return new WaitForSeconds(DelayBeforeRadiationMessage);
            if (DisplayRadiationMessage) HUDManager.Instance.RadiationWarningHUD();
        }
    }
}
