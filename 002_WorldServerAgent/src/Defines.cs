/*
 * Delegate types for the agent's per-cycle events: one supplies the things sensed, the other
 * receives the chosen action.
 */
using System.Collections.Generic;
using WorldServerLibrary.Model;

namespace WorldServerAgent
{
    public delegate IList<Thing> InputVisualSensorialInformationEventHandler();
    public delegate void OutputActionChunkEventHandler(ClarionAgentActionType externalAction);
}
