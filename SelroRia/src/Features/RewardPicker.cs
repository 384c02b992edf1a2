/*
 * Chooses one of three reward events by a weighted random pick whose weights change over the day.
 * Awake shifts the end-of-day weights by the round's luck value. Update recomputes the three
 * current weights each frame from the elapsed day fraction. CheckCurrentValues asks the server to
 * roll against the server's own current weights and invoke the chosen event there.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class RewardPicker : NetworkBehaviour
    {
        [Header("OBSOLETE")]
        private int BadValue = 0;
        private int BadValueGoal = 100;
        private int BadValueCurrent = 0;
        private int MidValue = 250;
        private int MidValueGoal = 20;
        private int MidValueCurrent = 0;
        private int GodValue = 13;
        private int GodValueGoal = 4;
        private int GodValueCurrent = 0;
        private float ValueChangeTimer = 60f;
        public UnityEvent BadEvent;
        public UnityEvent GoodEvent;
        public UnityEvent GodEvent;

        private void Awake()
        {
            float luck = TimeOfDay.Instance.luckValue;
            // Casts truncate. E.g. luck 0.5 gives a factor of 5, so the goals become 60 bad, 100
            // mid and 14 god.
            BadValueGoal -= (int)(8 * (luck * 10));
            MidValueGoal += (int)(16 * (luck * 10));
            GodValueGoal += (int)(2 * (luck * 10));
        }

        private void Update()
        {
            float dayValue = TimeOfDay.Instance.currentDayTime / TimeOfDay.Instance.totalTime;
            if (dayValue < 0.35f)
            {
                BadValueCurrent = 0;
            }
            else if (dayValue < 0.6f)
            {
                // Mathf.Lerp clamps its t to 0..1. At day 0.5 with goal 100 this gives 25, while
                // from 0.6 on the full value applies, e.g. 80 at 0.8.
                BadValueCurrent = (int)(Mathf.Lerp(BadValue, BadValueGoal, dayValue) * 0.5f);
            }
            else
            {
                BadValueCurrent = (int)Mathf.Lerp(BadValue, BadValueGoal, dayValue);
            }
            MidValueCurrent = (int)Mathf.Lerp(MidValue, MidValueGoal, dayValue);
            if (dayValue < 0.25f)
            {
                // Early in the day the god weight is 150. It then drops to about 10 at 0.25 and
                // trends toward its goal.
                GodValueCurrent = 150;
            }
            else
            {
                GodValueCurrent = (int)Mathf.Lerp(GodValue, GodValueGoal, dayValue);
            }
        }

        public void CheckCurrentValues()
        {
            CheckCurrentValuesServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void CheckCurrentValuesServerRpc()
        {
            int[] values = [BadValueCurrent, MidValueCurrent, GodValueCurrent];
            UnityEvent[] actions = { BadEvent, GoodEvent, GodEvent };
            int cumulative = 0;
            int total = 0;
            foreach (int v in values)
            {
                total += v;
            }
            // A weight of zero can never be chosen; if all are zero, roll is 0 and no event fires.
            int roll = UnityEngine.Random.Range(0, total);
            // E.g. weights 25, 135 and 8 give a total of 168: rolls 0–24 fire BadEvent, 25–159
            // GoodEvent and 160–167 GodEvent.
            int i = 0;
            while (i < values.Length)
            {
                cumulative += values[i];
                if (roll < cumulative)
                {
                    actions[i].Invoke();
                    return;
                }
                i++;
            }
        }
    }
}
