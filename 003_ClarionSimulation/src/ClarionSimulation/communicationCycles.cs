/*
 * Orders the communication phases; NUM_OF_CYCLES is 3, the count of phases before it.
 */
namespace ClarionSimulation
{
    public enum communicationCycles
    {
        OPEN_GREETING,
        MESSAGE,
        CLOSE_GREETING,
        NUM_OF_CYCLES
    }
}
