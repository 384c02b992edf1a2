/*
 * Holds one craftable item's name, two int arrays of required materials and amounts, and a
 * wireframe texture; the constructor stores the array references as given, without copying or
 * checking lengths.
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class CraftableItem
    {
        public string Name = "Item name";
        public int[] RequiredMaterials;
        public int[] RequiredAmounts;
        public Texture2D Wireframe = null;

        public CraftableItem(string name, int[] requiredMaterials, int[] requiredAmounts, Texture2D wireframe)
        {
            Name = name;
            RequiredMaterials = requiredMaterials;
            RequiredAmounts = requiredAmounts;
            Wireframe = wireframe;
        }
    }
}
