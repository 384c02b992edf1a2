/*
 * Sets up and judges a puzzle made of several water pumps. Five seconds after Awake, the server
 * rolls a numeral from 1 to 9 for each pump and one of five riddle messages. It turns the message
 * into a shift of -1, 0 or +1 and stores numeral plus shift as each pump's goal, while clients
 * only get the message index and numerals to show. After every pump press the server checks
 * whether all pumps sit at their goal. The first time they do, it opens the gate on every client
 * and raises the victory events.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class WaterPumpDevicesController : NetworkBehaviour
    {
		public Animator animator;
		public AudioSource audioSource;
		public AudioClip audioClip;

		public List<WaterPumpDevice> WaterPumpDevices = new List<WaterPumpDevice>();
		public TMPro.TMP_Text ModifierText;
		public List<TMPro.TMP_Text> numeralTexts;
		/// <summary>
		/// Numerals in pump order, matching the indices of WaterPumpDevices and numeralTexts.
		/// </summary>
		private List<int> WaterPumpRequiredLevels = new List<int>();
		private int Modifier = 0;
		private bool Completed = false;
		private List<string> ModifierMessages = new List<string>{
			"We pour II less from each for our sins but we add I for the seer", 
			"We pour II extra to each for our glory but remove I for the fallen", 
			"We lay still", 
			"We pour III extra to each for the warrior but II less for the poor",
			"We pour I extra to each for our love and remove I for the betrayal"};
		/// <summary>
		/// Indexed by numeral value; rolls stay within 1 to 9, so the dash is never shown.
		/// </summary>
		private List<string> Roman = new List<string> { "-", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

		public UnityEvent VictoryEvent;
		public UnityEvent VictoryEventClients;

		private void Awake()
		{
			StartCoroutine(DelayCoroutine());
		}

		IEnumerator DelayCoroutine()
		{
			yield return new WaitForSeconds(5);
			InitialiseObjectiveServerRpc();
		}

		[ServerRpc]
		void InitialiseObjectiveServerRpc()
		{
			int[] numerals = new int[WaterPumpDevices.Count];
			for (int i = 0; i < WaterPumpDevices.Count; i++)
			{
				int numeral = UnityEngine.Random.Range(1, 10);
				numerals[i] = numeral;
				WaterPumpRequiredLevels.Add(numeral);
			}
			int messageIndex = UnityEngine.Random.Range(0, ModifierMessages.Count);
			// Each shift is the net of the message's sums, e.g. message 0 pours two less and adds
			// one, giving -1, so a numeral of 4 needs level 3.
			switch (messageIndex)
			{
				case 0:
					Modifier = -1;
					break;
				case 1:
					Modifier = 1;
					break;
				case 2:
					Modifier = 0;
					break;
				case 3:
					Modifier = 1;
					break;
				case 4:
					Modifier = 0;
					break;
			}
			for (int i = 0; i < WaterPumpDevices.Count; i++)
			{
				// Goals land between 0 and 10, inside the range a pump clamps its level to.
				WaterPumpDevices[i].WaterHeightStateGoal = WaterPumpRequiredLevels[i] + Modifier;
			}
			SetObjectiveVisualsClientRpc(messageIndex, numerals);
		}

		[ClientRpc]
		void SetObjectiveVisualsClientRpc(int messageIndex, int[] numerals)
		{
			ModifierText.text = ModifierMessages[messageIndex];
			for (int i = 0; i < WaterPumpDevices.Count; i++)
			{
				numeralTexts[i].text = Roman[numerals[i]];
			}
		}

		public void CheckAllValues()
        {
			bool Success = true;
			foreach(WaterPumpDevice waterPumpDevice in WaterPumpDevices)
			{
				if (!waterPumpDevice.IsPerfectHeight)
				{
					Success = false;
				}
			}
			if (Success) 
			{
                CompletePuzzle();
			}
		}

		private void CompletePuzzle()
		{
			// Guards against running the victory again when a later check also finds every pump at
			// its goal.
			if (Completed)
			{
				return;
			}
			Completed = true;
			CompletePuzzleClientRpc();
			// Server-side event; clients get VictoryEventClients from the RPC instead.
			VictoryEvent.Invoke();
		}

		[ClientRpc]
		void CompletePuzzleClientRpc()
		{
			foreach (WaterPumpDevice waterPumpDevice in WaterPumpDevices)
			{
				waterPumpDevice.TriggerA.interactable = false;
				waterPumpDevice.TriggerB.interactable = false;
				// Pumps with this flag set ignore presses, as their server RPC returns early.
				waterPumpDevice.Completed = true;
			}
			animator.SetTrigger("open");
			audioSource.PlayOneShot(audioClip);
			VictoryEventClients.Invoke();
		}
	}
}
