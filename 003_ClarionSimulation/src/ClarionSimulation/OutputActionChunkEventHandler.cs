/*
 * Callback type taking an action kind, a Thing and a message, and returning a string.
 */
using WorldServerLibrary.Model;

namespace ClarionSimulation
{
    public delegate string OutputActionChunkEventHandler(ClarionAgentActionType externalAction, Thing whichThing,string message);
}
