/*
 * Lists six jewel colors; NUM_OF_COLORS is 6, the count of colors before it.
 */
namespace ClarionSimulation
{
    public enum jewelColors
    {
        red,
        green,
        blue,
        yellow,
        magenta,
        white,
        NUM_OF_COLORS
    }
}
