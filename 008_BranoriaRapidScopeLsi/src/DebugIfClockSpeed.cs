namespace Branoria.RapidScope.Lsi
{
    /// <summary>
    /// Debug interface clocks offered in the checker's combo boxes, in MHz ("0_1" is 0.1 MHz);
    /// CLOCK_MATISSE is the target's own clock. The combo indexes follow this order.
    /// </summary>
    public enum DebugIfClockSpeed
    {
        CLOCK_MATISSE,
        CLOCK_0_1,
        CLOCK_0_2,
        CLOCK_0_4,
        CLOCK_0_7,
        CLOCK_1,
        CLOCK_1_5,
        CLOCK_2,
        CLOCK_5,
        CLOCK_10,
        CLOCK_20,
        CLOCK_50,
        CLOCK_100,
    }
}
