/*
 * Names the external actions an agent can request; DO_NOTHING is zero, the enum's default.
 */
namespace ClarionSimulation
{
    public enum ClarionAgentActionType
    {
        DO_NOTHING,
        ROTATE_CLOCKWISE,
        EAT_FOOD,
        COLLECT_JEWEL,
        GO_POSITION,
        DELIVER_LEAFLET,
        CONTOUR_OBSTACLE,
        CREATE_THINGS,
        TALK,
        LISTEN

    }
}
