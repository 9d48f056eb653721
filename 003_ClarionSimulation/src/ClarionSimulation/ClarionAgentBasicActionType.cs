/*
 * Enumerates the basic actions, with DO_NOTHING as the zero default.
 */
namespace ClarionSimulation
{
    public enum ClarionAgentBasicActionType
    {
        /// <summary>
        /// No action.
        /// </summary>
        DO_NOTHING = 0,

        /// <summary>
        /// Implicitly 1; later members follow, making SACK_IT 4.
        /// </summary>
        ROTATE_CLOCKWISE,

        GO_AHEAD,

        EAT_IT,

        SACK_IT
    }
}
