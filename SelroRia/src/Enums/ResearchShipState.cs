namespace SelroRia
{
    /// <summary>
    /// The save's ship state: 0 untouched, 1 the ship exploded, 2 it crashed and is broken.
    /// </summary>
    public static class ResearchShipState
    {
        public const int Broken = 2;
    }
}
