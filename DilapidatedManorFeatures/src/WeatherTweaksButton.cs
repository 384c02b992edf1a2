/*
 * A shorter version of the power cut in DisablePower: on a button press the lights flicker once,
 * power is switched off 5.5 s later and marked permanent, and the radiation warning shows 0.75 s
 * after that.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace DilapidatedManor.Features
{
    internal class WeatherTweaksButton : NetworkBehaviour
    {
        private RoundManager roundManager;

        void Start()
        {
            roundManager = FindObjectOfType<RoundManager>();
        }

        public void PressWeatherButton()
        {
            StartCoroutine(KillPowerShort());
        }

        private IEnumerator KillPowerShort()
        {
            roundManager.FlickerLights(false, false);
            yield return new WaitForSeconds(5.5f);

            roundManager.SwitchPower(false);
            roundManager.powerOffPermanently = true;
            yield return new WaitForSeconds(0.75f);

            HUDManager.Instance.RadiationWarningHUD();
        }
    }
}
