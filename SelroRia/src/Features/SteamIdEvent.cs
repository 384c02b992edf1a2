/*
 * Compares the local player's Steam ID, as a string, against a configured list and invokes Event
 * on a match or InverseEvent otherwise. It runs from Awake when RunOnAwake is set, or whenever
 * RunEvent is called.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
	internal class SteamIdEvent : MonoBehaviour
	{
		public List<string> SteamIds;

		public UnityEvent Event;

		public UnityEvent InverseEvent;

		public bool RunOnAwake = true;

		void Awake()
		{
			if (RunOnAwake) RunEvent();
		}

		public void RunEvent()
		{
			string localSteamID = GameNetworkManager.Instance.localPlayerController.playerSteamId.ToString();

			var correctSteamID = false;
			foreach (string steamID in SteamIds)
			{
				if (steamID == localSteamID)
				{
					correctSteamID = true;
					break;
				}
			}

			if (correctSteamID)
			{
				Event.Invoke();
			}
			else
			{
				InverseEvent.Invoke();
			}
		}
	}
}
