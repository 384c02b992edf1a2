/*
 * Compares its configured Id with the report that AutopsyObjective chose, then fires CorrectEvent
 * on a match and WrongEvent otherwise.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class MorgueholeChecker : MonoBehaviour
    {
        [SerializeField]
        int Id;

        public AutopsyObjective AutopsyObjective;
        public UnityEvent CorrectEvent;
        public InteractEvent WrongEvent;

        public void AutopsyCheck()
        {
            if (Id == AutopsyObjective.ChosenReportId)
            {
                CorrectEvent.Invoke();
            }
            else
            {
                WrongEvent.Invoke(null);
            }
        }
    }
}
