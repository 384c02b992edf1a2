// Stand-in for BepInEx.Bootstrap, the mod loader's chain loader (no member is called; it makes the namespace exist).
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
    }
}
