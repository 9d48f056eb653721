using System;
using System.Collections.Generic;

namespace Clarion.Framework.Core.Emotion
{
    /// <summary>
    /// The action potentials of the rules for an input were updated: each rule's support, by the
    /// world ID of its action.
    /// </summary>
    public class ActionPotentialUpdatedEventArgs : TimedEventArgs
    {
        public ActionPotentialUpdatedEventArgs(long timeStamp, IDictionary<Guid, double> potentials) : base(timeStamp)
        {
            Potentials = potentials;
        }

        public IDictionary<Guid, double> Potentials { get; private set; }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(ActionPotentialUpdatedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }
}
