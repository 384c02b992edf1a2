/*
 * Swaps a corn mesh's material to a burnt one, either for this object alone or, through
 * BurnAllCorn, for every BurntCorn in the scene whose burn flag is set.
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class BurntCorn : MonoBehaviour
    {
        public Material NewCornMat;
        public MeshRenderer CornRenderer;
        public bool burn = true;

        public void BurnCorn()
        {
            CornRenderer.material = NewCornMat;
        }

        public void BurnAllCorn()
        {
            BurntCorn[] allCorn = FindObjectsOfType<BurntCorn>();
            foreach (BurntCorn corn in allCorn)
            {
                if (!corn.burn) continue;
                corn.BurnCorn();
            }
        }
    }
}
