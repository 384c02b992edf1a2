/*
 * Cuts the level's power in stages when DisableFacilityPower is called. The lights flicker three
 * times over about ten and a half seconds, then power is switched off and marked permanent, and
 * the radiation warning appears on the HUD 0.75 s later.
 */
using System.Collections.Generic;
using System.Collections;
using Unity.Netcode;
using UnityEngine;

namespace DilapidatedManor.Features
{
    internal class DisablePower : NetworkBehaviour
    {
        private RoundManager roundManager;
        void Start()
        {
            // Found once in Start, so KillPower relies on Start having run first.
            roundManager = FindObjectOfType<RoundManager>();
        }
        public void DisableFacilityPower()
        {
            StartCoroutine(KillPower());
        }
        private IEnumerator KillPower()
        {
            roundManager.FlickerLights(false, false);
            yield return new WaitForSeconds(3f);

            roundManager.FlickerLights(false, false);
            yield return new WaitForSeconds(5f);

            roundManager.FlickerLights(false, false);
            yield return new WaitForSeconds(2.5f);

            roundManager.SwitchPower(false);
            roundManager.powerOffPermanently = true;
            yield return new WaitForSeconds(0.75f);

            HUDManager.Instance.RadiationWarningHUD();
        }
    }
}
