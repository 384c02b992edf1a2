/*
 * Pairs with a RadioReceiver in the scene by matching ids, then fires that receiver's event on
 * request, so FindSignal must run before SendReceiverSignal.
 */
using UnityEngine;

namespace DilapidatedManor.Features
{
    public class RadioSender : MonoBehaviour
    {
        [SerializeField]
        private int SenderId;

        private RadioReceiver receiver;

        public void FindSignal()
        {
            RadioReceiver[] RadioReceiversinScene = FindObjectsOfType(typeof(RadioReceiver)) as RadioReceiver[];
            if (RadioReceiversinScene == null)
            {
                return;
            }
            // If several receivers share the id, the last one found is kept.
            foreach(RadioReceiver RadioReceiver in RadioReceiversinScene)
            {
                if(SenderId == RadioReceiver.ReceiverId)
                {
                    receiver = RadioReceiver;
                }
            }
        }
        public void SendReceiverSignal()
        {
            receiver.MessageReceiveEvent();
        }
    }
}
