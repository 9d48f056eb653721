using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// Base of the collections that make up a level of the ACS. It keeps the level's match
    /// statistics, which the level selection weighs.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class ClarionComponentCollection
    {
        [DataMember(Name = "PositiveMatch")]
        private double pm;
        [DataMember(Name = "NegativeMatch")]
        private double nm;
        private readonly object statLock = new object();

        public double PositiveMatch { get { lock (statLock) return pm; } }

        public double NegativeMatch { get { lock (statLock) return nm; } }

        internal void DiscountMatchStatistics(double factor)
        {
            lock (statLock)
            {
                pm *= factor;
                nm *= factor;
            }
        }

        /// <summary>
        /// Counts the outcome of a choice this level took part in: a positive match when the
        /// feedback reaches the threshold, a negative one otherwise.
        /// </summary>
        public void UpdateMatchStatistics(double feedbackOrTime, SensoryInformation si, Guid chosenActionID, double positiveMatchThreshold, double increment)
        {
            lock (statLock)
            {
                if (feedbackOrTime >= positiveMatchThreshold)
                    pm += increment;
                else
                    nm += increment;
            }
        }
    }

    /// <summary>
    /// The implicit decision networks of the ACS bottom level.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class ImplicitComponentCollection : ClarionComponentCollection, IEnumerable<ImplicitComponent>
    {
        [DataMember(Name = "Components")]
        private readonly List<ImplicitComponent> components = new List<ImplicitComponent>();

        internal void Add(ImplicitComponent c)
        {
            if (!components.Contains(c))
                components.Add(c);
        }

        internal bool Remove(ImplicitComponent c)
        {
            return components.Remove(c);
        }

        public IEnumerator<ImplicitComponent> GetEnumerator()
        {
            return components.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
