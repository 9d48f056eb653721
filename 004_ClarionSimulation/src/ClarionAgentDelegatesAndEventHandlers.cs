using VRepProxy.Objects;

namespace ClarionSimulation
{
    /// <summary>
    /// Called synchronously once per cognitive cycle, and must return readings for the agent
    /// thread.
    /// </summary>
    public delegate Perceptions InputVisualSensorialInformationEventHandler();

    /// <summary>
    /// Enum names must match the chunk labels, because parsing them back ignores case only.
    /// </summary>
    public enum ClarionAgentActionType{DO_NOTHING,ROTATE,MOVE,LEFT,RIGHT,BACK}; //Move, Left, Right, Back are the possible pre-defined parameters for agent's rules
    // ---------------------------------------------------------------------------
    // Arguments and Code Definitions
    public delegate void OutputActionChunkEventHandler(ClarionAgentActionType externalAction);
}
