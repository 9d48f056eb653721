using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    /// <summary>
    /// The agent's meta-cognitive subsystem: the modules that monitor and steer the others.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class MetaCognitiveSubsystem
    {
        [DataMember(Name = "Modules")]
        private readonly List<MetaCognitiveModule> modules = new List<MetaCognitiveModule>();

        public IEnumerable<MetaCognitiveModule> Modules { get { lock (modules) return modules.ToList(); } }

        internal void CommitModule(MetaCognitiveModule m)
        {
            lock (modules)
                modules.Add(m);
        }

        internal bool RetractModule(MetaCognitiveModule m)
        {
            lock (modules)
                return modules.Remove(m);
        }

        internal void FlushInternals(Agent a)
        {
            lock (modules)
            {
                foreach (MetaCognitiveModule m in modules)
                    a.RemovePublisherSubscriber(m);
                modules.Clear();
            }
        }
    }

    /// <summary>
    /// A module of the meta-cognitive subsystem, which decides through its decision network.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class MetaCognitiveModule : ClarionComponent
    {
        [DataMember(Name = "AgentID")]
        private readonly Guid aID;
        [DataMember(Name = "DecisionNetwork")]
        private ImplicitComponent decisionNetwork;
        private bool alive = true;

        protected MetaCognitiveModule(Guid agentID, ClarionComponentParameters pars, EligibilityChecker elChecker = null)
            : base(pars, elChecker)
        {
            aID = agentID;
        }

        protected ImplicitComponent DecisionNetwork { get { return decisionNetwork; } }

        /// <summary>
        /// Whether the module still acts; a module stops for good when it dies.
        /// </summary>
        protected bool IsAlive { get { return alive; } }

        /// <summary>
        /// Gives the module its decision network and commits the network.
        /// </summary>
        public void Commit(ImplicitComponent decisionNetwork)
        {
            this.decisionNetwork = decisionNetwork;
            decisionNetwork.Commit();
        }

        public void Die()
        {
            alive = false;
        }

        /// <summary>
        /// Ends the module's episode at this time stamp.
        /// </summary>
        public virtual void EndEpisode(long ts) { }

        internal void CompleteDeserialization()
        {
            alive = true;
        }
    }
}
