/*
 * Toggles four interact triggers for a seat: the seated local player gets all four, other clients
 * get only A and C when someone sits, and unseating clears whichever set was enabled.
 */
using UnityEngine;
namespace SelroRia.Features
{
    internal class ClientSeatedCheck : MonoBehaviour
    {
        bool IsSeated = false;
        public InteractTrigger TriggerA;
        public InteractTrigger TriggerB;
        public InteractTrigger TriggerC;
        public InteractTrigger TriggerD;

        public void SetSeated()
        {
            IsSeated = true;
            TriggerA.interactable = true;
            TriggerB.interactable = true;
            TriggerC.interactable = true;
            TriggerD.interactable = true;
        }
        /// <summary>
        /// Leaves B and D untouched, so on other clients they keep their current state.
        /// </summary>
        public void SetSeatedOtherClients()
        {
            TriggerA.interactable = true;
            TriggerC.interactable = true;
        }
        public void SetUnSeatedOtherClients()
        {
            TriggerA.interactable = false;
            TriggerC.interactable = false;
        }
        public void SetUnSeated()
        {
            IsSeated = false;
            TriggerA.interactable = false;
            TriggerB.interactable = false;
            TriggerC.interactable = false;
            TriggerD.interactable = false;
        }
    }
}
