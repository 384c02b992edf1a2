/*
 * Runs its configured UnityEvent when a RadioSender whose SenderId matches ReceiverId signals it.
 */
using UnityEngine;
using UnityEngine.Events;

namespace DilapidatedManor.Features
{
    internal class RadioReceiver : MonoBehaviour
    {
        public int ReceiverId;
        [SerializeField]
        private UnityEvent ReceiveEvent;

        public void MessageReceiveEvent()
        {
            ReceiveEvent.Invoke();
        }
    }
}
