using UnityEngine;

namespace SelroRia.EnemyAiChanges
{
    /// <summary>
    /// The interior's assimilated growth: the game's cadaver growth, whose plants and player
    /// infections the sprinkler, the weakener and the infection manager reach into.
    /// </summary>
    internal class AssimilatedGrowth : CadaverGrowthAI { }

    // Listed in the plug-in's init list; nothing else in the project calls them.
    internal class SpecialJester : MonoBehaviour { }
    internal class AssimilatedEmployee : MonoBehaviour { }
    internal class Arachnohead : MonoBehaviour { }
    internal class ArachnoheadWires : MonoBehaviour { }
}
