/*
 * Holds an agent's associative rules, its associative and episodic memory networks, its general
 * knowledge IDs and its episodes. Every read and change of these collections happens under one
 * lock, so concurrent callers see whole updates. Rules and networks enter through the Commit
 * methods and leave one at a time through the Retract methods, or all together through
 * FlushInternals. They are read back as copies, and general knowledge is stored as world IDs that
 * are looked up in World on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    /// <summary>
    /// The agent's non-action-centred subsystem: it keeps the agent's associative rules and
    /// networks, its general knowledge and the episodes to remember.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class NonActionCenteredSubsystem
    {
        public enum RecognizedReasoningActions { FORWARD_REASONING }

        public enum RecognizedRetrieveActions { GET_KNOWLEDGE, GET_EPISODE }

        /// <summary>
        /// Parameters of the non-action-centred subsystem.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class NonActionCenteredSubsystemParameters { }

        /// <summary>
        /// Set from the constructor; the parameters argument is not stored anywhere.
        /// </summary>
        [DataMember(Name = "AgentID")]
        private readonly Guid aID;
        [DataMember(Name = "AssociativeRules")]
        private readonly List<AssociativeRule> ars = new List<AssociativeRule>();
        [DataMember(Name = "AssociativeMemoryNetworks")]
        private readonly List<ImplicitComponent> amn = new List<ImplicitComponent>();
        [DataMember(Name = "AssociativeEpisodicMemoryNetworks")]
        private readonly List<ImplicitComponent> aemn = new List<ImplicitComponent>();
        /// <summary>
        /// A set, so adding an ID already present changes nothing, and removing an absent one does
        /// nothing.
        /// </summary>
        [DataMember(Name = "GeneralKnowledge")]
        private readonly HashSet<Guid> gks = new HashSet<Guid>();
        [DataMember(Name = "Episodes")]
        private readonly List<Episode> episodes = new List<Episode>();
        /// <summary>
        /// Guards every collection above; each member that reads or changes them takes this lock
        /// first.
        /// </summary>
        private readonly object nLock = new object();

        internal NonActionCenteredSubsystem(Guid agentID, NonActionCenteredSubsystemParameters pars)
        {
            aID = agentID;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while rules are
        /// committed or retracted.
        /// </summary>
        public IEnumerable<AssociativeRule> ARS { get { lock (nLock) return ars.ToList(); } }

        public IEnumerable<ImplicitComponent> AMN { get { lock (nLock) return amn.ToList(); } }

        /// <summary>
        /// The general knowledge, always fully active.
        /// </summary>
        public IEnumerable<ChunkTuple> GKS
        {
            // Each ID is looked up in World on every read and given activation 1; an ID that is no
            // longer registered, or is not a chunk, yields a tuple with a null chunk.
            get { lock (nLock) return gks.Select(id => new ChunkTuple(World.GetWorldObject(id) as Chunk, 1, -1)).ToList(); }
        }

        internal void AddEpisode(Episode e)
        {
            lock (nLock) episodes.Add(e);
        }

        internal void AddGeneralKnowledge(Guid id)
        {
            lock (nLock) gks.Add(id);
        }

        internal void RemoveGeneralKnowledge(Guid id)
        {
            lock (nLock) gks.Remove(id);
        }

        internal void CommitAssociativeRule(AssociativeRule r)
        {
            lock (nLock) ars.Add(r);
        }

        internal void CommitAssociativeMemoryNetwork(ImplicitComponent n)
        {
            lock (nLock) amn.Add(n);
        }

        internal void CommitAssociativeEpisodicMemoryNetwork(ImplicitComponent n)
        {
            lock (nLock) aemn.Add(n);
        }

        /// <summary>
        /// The lists allow duplicates, so a rule committed twice needs two retractions; the result
        /// tells whether one was found.
        /// </summary>
        internal bool RetractAssociativeRule(AssociativeRule r)
        {
            lock (nLock) return ars.Remove(r);
        }

        internal bool RetractAssociativeMemoryNetwork(ImplicitComponent n)
        {
            lock (nLock) return amn.Remove(n);
        }

        internal bool RetractAssociativeEpisodicMemoryNetwork(ImplicitComponent n)
        {
            lock (nLock) return aemn.Remove(n);
        }

        internal void FlushInternals(Agent a)
        {
            lock (nLock)
            {
                // Each rule and network is unsubscribed from the agent before the lists are
                // cleared; general knowledge and episodes are left as they are.
                foreach (object o in ars.Cast<object>().Concat(amn).Concat(aemn))
                    a.RemovePublisherSubscriber(o);
                ars.Clear();
                amn.Clear();
                aemn.Clear();
            }
        }

        /// <summary>
        /// The subsystem runs no threads of its own, so it has nothing to restart or stop.
        /// </summary>
        internal void CompleteDeserialization() { }

        internal void Die() { }
    }
}
