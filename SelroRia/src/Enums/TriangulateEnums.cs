/*
 * Holds the TriangulateMoon enum of eleven names, numbered 0 to 10 in declaration order, with
 * Vindict first and Heap last.
 */
namespace SelroRia.Enums
{
    public class TriangulateEnums
    {
        public enum TriangulateMoon
        {
            Vindict,
            Centus,
            Chasm,
            FacilityC,
            Dreck,
            Motra,
            Selector,
            Spine,
            Dune,
            Xenphir,
            Heap
        }
    }
}
