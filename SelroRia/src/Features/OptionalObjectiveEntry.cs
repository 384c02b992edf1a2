/*
 * A serializable settings record, so Unity can store it inside lists. It carries the same fields
 * as OptionalObjective plus a difficulty and two flags that both default to true.
 */
using System;
using static SelroRia.Enums.ObjectiveDifficultyEnums;

namespace SelroRia.Features
{
    [System.Serializable]
    public class OptionalObjectiveEntry
    {
        public ObjectiveDifficulty Difficulty;
        public string Name = "";
        public int CompletionsRequired = 0;
        public int CompletionsAmount = 0;
        public string EnabledTriggerName = "";
        public string DisabledTriggerName = "";
        public string AnimationTrigger = "";
        public string ObjectiveStartAnimationTrigger = "";
        public string ObjectiveCompletionAnimationTrigger = "";
        public bool PlayProgressionSound = true;
        public bool CanChoose = true;
    }
}
