/*
 * Runs a list of entries in order, one per interaction, with the count kept on the server. Each
 * accepted press tells every client which entry to run. Clients then update the hover tip to
 * "(n/N)", drive the animator, invoke that entry's event, and turn the trigger off after the last
 * entry.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    [Serializable]
    public class InteractEntry
    {
        public string AnimationString;
        public UnityEvent EntryEvent;
    }
    internal class TriggerCounter : NetworkBehaviour
    {
        public InteractTrigger Trigger;
        public string TriggerString;
        public bool IsBool;
        public Animator AttachedAnimator;

        public List<InteractEntry> InteractEntries;
        /// <summary>
        /// Held only on the server. Clients receive the entry index through the RPC instead.
        /// </summary>
        private int TriggeredAmount = 0;

        private void Awake()
        {
            // Shows a count of 0 before any interaction.
            Trigger.hoverTip = $"{TriggerString} (0/{InteractEntries.Count}) : [E]";
        }

        public void IncreaseInteracts()
        {
            IncreaseInteractServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void IncreaseInteractServerRpc()
        {
            // Presses after the last entry have no entry to run.
            if (TriggeredAmount >= InteractEntries.Count) return;
            // With three entries, the press that arrives at count 2 gives 3 >= 3, so the trigger
            // is disabled on that final press.
            bool disableTrigger = (TriggeredAmount + 1) >= InteractEntries.Count;

            DoInteractEffectClientRpc(TriggeredAmount, disableTrigger);

            TriggeredAmount++;
        }

        [ClientRpc]
        void DoInteractEffectClientRpc(int entryIndex, bool disableTrigger)
        {
            if (disableTrigger)
                Trigger.interactable = false;

            Trigger.hoverTip = $"{TriggerString} ({entryIndex + 1}/{InteractEntries.Count}) : [E]";

            // IsBool chooses between setting the named bool to true and firing it as a trigger.
            if (IsBool)
                AttachedAnimator?.SetBool(InteractEntries[entryIndex].AnimationString, true);
            else
                AttachedAnimator?.SetTrigger(InteractEntries[entryIndex].AnimationString);


            InteractEntries[entryIndex].EntryEvent.Invoke();
        }
    }


}
