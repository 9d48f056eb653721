/*
 * Callback type taking no arguments and returning a list of Thing objects.
 */
using System.Collections.Generic;
using WorldServerLibrary.Model;

namespace ClarionSimulation
{
    public delegate IList<Thing> InputVisualSensorialInformationEventHandler();
}
