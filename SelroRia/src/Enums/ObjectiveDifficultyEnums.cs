/*
 * Holds the ObjectiveDifficulty enum; VeryEasy is declared last, so its underlying value is 3.
 */
namespace SelroRia.Enums
{
    public class ObjectiveDifficultyEnums
    {
        public enum ObjectiveDifficulty
        {
            easy,
            normal,
            hard,
            VeryEasy,
        }
    }
}
