/*
 * Holds per-object objective settings as serialized fields: a required completion count, the
 * current count, and several trigger name strings. The class has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.Animations.Rigging;
using static SelroRia.Enums.ObjectiveDifficultyEnums;
using Object = UnityEngine.Object;

namespace SelroRia.Features
{
    public class OptionalObjective : MonoBehaviour
    {
        //OBSOLETE
        [Header("OBSOLETE")] public string Name = "";

        public int CompletionsRequired = 0;
        public int CompletionsAmount = 0;
        
        public string EnabledTriggerName = "";
        public string DisabledTriggerName = "";
        public string AnimationTrigger = "";
        public string ObjectiveStartAnimationTrigger = "";
        public string ObjectiveCompletionAnimationTrigger = "";
    }
}
