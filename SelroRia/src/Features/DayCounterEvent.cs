/*
 * Tracks the days spent in a save and plays staged ship warnings on a sign. On spawn, every peer
 * points the canvas at the UI camera. The server then records the current moon, sets a crash day,
 * syncs the day counter and decides once whether a warning is due today. Update then waits for a
 * random point in the day, sends that warning to all clients and advances the save's approach
 * phase, at most once per spawn.
 */
using System;
using DunGen;
using UnityEngine;
using LethalLevelLoader;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine.UI;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using TMPro;

namespace SelroRia.Features
{
    internal class DayCounterEvent : NetworkBehaviour
    {
        /// <summary>
        /// Day thresholds for the first three phases; phase 3 instead compares against
        /// DaysShipCrash.
        /// </summary>
        private readonly int DaysFirstWarning = 15;
        private readonly int DaysSecondWarning = 35;
        private readonly int DaysThirdWarning = 60;
        /// <summary>
        /// Stays 999 on clients, which never read it; the server replaces it with the save's crash
        /// day on spawn.
        /// </summary>
        private int DaysShipCrash = 999;
        /// <summary>
        /// Fraction of the day, from 0 to 1, after which the warning plays; the server rerolls it
        /// on spawn.
        /// </summary>
        public float RandomWarningTime = 1f;

        private bool WarningToday = false;
        private bool HasWarned = false;

        /// <summary>
        /// For example, crash day 80 with 20 days passed gives 60; nothing clamps it, so it goes
        /// negative once the crash day has passed.
        /// </summary>
        private int DaysTillCrash = 0;

        /// <summary>
        /// Only the phase 4 warning needs this flag.
        /// </summary>
        public bool IsTrite = false;

        public Animator WarningSignAnimator;
        public TMP_Text DaysText;
        public TMP_Text DaysText2;
        public Canvas Canvas;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Camera ourCamera = GameObject.Find("UICamera").GetComponent<Camera>();
            if (ourCamera != null) Canvas.worldCamera = ourCamera;

            // Everything after this line decides and sends warnings, so it runs only on the
            // server.
            if (!IsServer) return;

            UpdateFailSafeMoons();
            // A new day in 72..93 (the int max is exclusive) is passed in on each spawn, and the
            // value used is whatever GetCrashDay returns afterwards.
            SelroRiaPlugin.CurrentSave.SetCrashDay(UnityEngine.Random.Range(72, 94));
            DaysShipCrash = SelroRiaPlugin.CurrentSave.GetCrashDay();

            // Falls back to 0 when the save has no stored day count.
            int daysSpent = ES3.Load<int>("Stats_DaysSpent", GameNetworkManager.Instance.currentSaveFileName, 0);
            SelroRiaPlugin.CurrentSave.UpdateDayCounter(daysSpent);
            RandomWarningTime = UnityEngine.Random.Range(0.1f, 0.5f);

            DaysTillCrash = DaysShipCrash - SelroRiaPlugin.CurrentSave.GetDaysPassed(); //gets the days until it's meant to crash
            CheckIfWarningToday();
        }

        /// <summary>
        /// Only sets the flag, or for phase 3 marks the ship Broken at once, before the warning
        /// plays. For example, phase 1 with 40 days passed is at least 35, so a warning is due.
        /// Nothing is due while the ship state is 1.
        /// </summary>
        private void CheckIfWarningToday()
        {
            int CurrentPhase = SelroRiaPlugin.CurrentSave.GetShipApproachState();
            int daysPassed = SelroRiaPlugin.CurrentSave.GetDaysPassed();
            bool HasCrashed = SelroRiaPlugin.CurrentSave.GetShipCrashed();
            bool isHome = SelroRiaPlugin.CurrentSave.GetShipState() == 1;

            if (!isHome)
            {
                if (CurrentPhase == 0 && daysPassed >= DaysFirstWarning)
                {
                    WarningToday = true;
                }
                else if (CurrentPhase == 1 && daysPassed >= DaysSecondWarning)
                {
                    WarningToday = true;
                }
                else if (CurrentPhase == 2 && daysPassed >= DaysThirdWarning)
                {
                    WarningToday = true;
                }
                else if (CurrentPhase == 3 && daysPassed >= DaysShipCrash)
                {
                    WarningToday = true;
                    SelroRiaPlugin.CurrentSave.SetShipState(ResearchShipState.Broken);
                }
                else if (CurrentPhase == 4 && !HasCrashed && IsTrite)
                {
                    WarningToday = true;
                }
            }

        }

        private void Update()
        {
            if (!IsServer || !WarningToday) return;

            // For example, a current time of 300 out of a total of 1000 gives 0.3, which is
            // compared against RandomWarningTime.
            float timePassed = TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime;
            int CurrentPhase = SelroRiaPlugin.CurrentSave.GetShipApproachState();

            // HasWarned is set even when the phase is 5 or more and no branch sends anything, so
            // each spawn checks this only once.
            if (!HasWarned && timePassed > RandomWarningTime)
            {
                HasWarned = true;

                // Each phase sends its own index and moves the save to the next phase, so the next
                // day's check uses the next threshold.
                if (CurrentPhase == 0)
                {
                    PlayWarningClientRpc(0, DaysTillCrash);
                    SelroRiaPlugin.CurrentSave.SetShipApproachState(1);
                }
                else if (CurrentPhase == 1)
                {
                    PlayWarningClientRpc(1, DaysTillCrash);
                    SelroRiaPlugin.CurrentSave.SetShipApproachState(2);
                }
                else if (CurrentPhase == 2)
                {
                    PlayWarningClientRpc(2, DaysTillCrash);
                    SelroRiaPlugin.CurrentSave.SetShipApproachState(3);
                }
                else if (CurrentPhase == 3)
                {
                    PlayWarningClientRpc(3, DaysTillCrash);
                    SelroRiaPlugin.CurrentSave.SetShipApproachState(4);
                }
                else if (CurrentPhase == 4)
                {
                    PlayWarningClientRpc(4, DaysTillCrash);
                    SelroRiaPlugin.CurrentSave.SetShipApproachState(5);
                }

            }
        }

        [ClientRpc]

        private void PlayWarningClientRpc(int warning, int daysTillCrash)
        {
            DaysText.text = daysTillCrash.ToString()+ " DAYS";
            DaysText2.text = daysTillCrash.ToString() + " HELP";
            // Fires one of the triggers warning0 to warning4.
            WarningSignAnimator.SetTrigger("warning" + warning.ToString());
        }

        private void UpdateFailSafeMoons()
        {
            // Adds the current level's scene name to the save's moon list.
            string SceneName = RoundManager.Instance.currentLevel.sceneName;
            SelroRiaPlugin.CurrentSave.TryAddMoonToList(SceneName);
        }
    }
}
