/*
 * Drives one pump of a networked water puzzle. A client press goes to the server, which steps a
 * 0–10 height level, records whether it matches the goal and asks the controller to recheck all
 * pumps. The server then broadcasts the press so each client plays the button animation and a
 * random sound and eases the shown water level toward the new target.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class WaterPumpDevice : NetworkBehaviour
    {
        public WaterPumpDevicesController WaterPumpDevicesController;
        public Animator animator;
        public AudioSource audioSource;
        public List<AudioClip> PourWaterClip;
        public List<AudioClip> DrainWaterClip;

        public InteractTrigger TriggerA;
        public InteractTrigger TriggerB;

        /// <summary>
        /// Shown level from 0 to 1, changed only by the easing coroutine on each client.
        /// </summary>
        private float WaterProgress = 0.0f;
        /// <summary>
        /// Server-side step count; clients never see it, only the target derived from it.
        /// </summary>
        private int WaterHeightState = 0;
		public int WaterHeightStateGoal = 5;
		public bool IsPerfectHeight = false;
		public bool Completed = false;

        public void ButtonPressed(bool fill)
        {
            ButtonPressedServerRpc(fill);
		}

		/// <summary>
		/// RequireOwnership is off so any client can press the pump.
		/// </summary>
		[ServerRpc(RequireOwnership = false)]
		void ButtonPressedServerRpc(bool fill)
		{
			if (Completed)
			{
				return;
			}
			if (fill)
			{
				WaterHeightState++;
			}
			else 
			{
				WaterHeightState--;
			}
			WaterHeightState = Mathf.Clamp(WaterHeightState, 0, 10);
			IsPerfectHeight = WaterHeightStateGoal == WaterHeightState;
			// Each step is a tenth of the full level, e.g. state 7 gives a target of 0.7.
			float waterProgressTarget = 0.1f * WaterHeightState;

			ButtonPressedClientRpc(fill, waterProgressTarget);
			WaterPumpDevicesController.CheckAllValues();
		}

		[ClientRpc]
		void ButtonPressedClientRpc(bool fill, float waterProgressTarget)
        {
			if (fill)
			{
				animator.SetTrigger("pressA");
				int randomClipIndex = UnityEngine.Random.Range(0, PourWaterClip.Count);
				audioSource.PlayOneShot(PourWaterClip[randomClipIndex]);
			}
			else
			{
				animator.SetTrigger("pressB");
				int randomClipIndex = UnityEngine.Random.Range(0, DrainWaterClip.Count);
				audioSource.PlayOneShot(DrainWaterClip[randomClipIndex]);
			}
			StartCoroutine(WaterLevelChangeCoroutine(waterProgressTarget));
		}

		IEnumerator WaterLevelChangeCoroutine(float waterProgressTarget)
		{
			float t = 0.0f;
			float duration = 1;
			// Starts from the level shown now, so each press eases from where the water is to the
			// target over one second.
			float previousWaterProgress = WaterProgress;
			while (t < duration)
			{
				t += Time.deltaTime;
				float lerpTime = t / duration;
				WaterProgress = UnityEngine.Mathf.Lerp(previousWaterProgress, waterProgressTarget, lerpTime);
				animator.SetFloat("waterAmount", WaterProgress);
				yield return 0;
			}
			yield return null;
		}
	}
}
