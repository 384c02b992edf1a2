/*
 * Lets a caller switch the referenced interact trigger on or off through one public method.
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class TriggerManipulator : MonoBehaviour
    {
        public InteractTrigger Trigger;

        public void SetTriggerInteractable(bool value)
        {
            Trigger.interactable = value;
        }
    }
}
