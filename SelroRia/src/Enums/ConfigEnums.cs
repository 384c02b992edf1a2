namespace SelroRia.Enums
{
    /// <summary>
    /// The config toggles folded into one number: TrialObject and OptionalObjectiveController
    /// remove everything at 0 and check the current level's tags at 2.
    /// </summary>
    public enum ScanNodeState
    {
        Disabled = 0,
        Global = 1,
        OnlyOnTrialMoons = 2,
        OnlyOnNonTrial = 2,
    }

    /// <summary>
    /// Looked up with the int of ObjectiveDifficulty, so the numbers follow that enum.
    /// </summary>
    public enum ObjectiveRewardType
    {
        Easy = 0,
        Medium = 1,
        Hard = 2,
        VeryEasy = 3,
    }

    /// <summary>
    /// The reward tier picked by OptionalObjectiveController: bad, medium, good in that order.
    /// </summary>
    public enum RewardValue
    {
        BadReward = 0,
        MediumReward = 1,
        GoodReward = 2,
    }
}
