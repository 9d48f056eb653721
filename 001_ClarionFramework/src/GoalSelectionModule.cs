using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    /// <summary>
    /// The meta-cognitive module that chooses the agent's goal: from the drive strengths its
    /// decision network gives each goal structure update action an activation, and the action
    /// that is strictly the most active is chosen.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class GoalSelectionModule : MetaCognitiveModule
    {
        private static readonly GoalSelectionModuleFactory factory = new GoalSelectionModuleFactory();
        private static ClarionComponentParameters g_p = new ClarionComponentParameters(true);

        private GoalSelectionModule(Guid agentID, ClarionComponentParameters pars)
            : base(agentID, pars) { }

        public static IimplicitComponentFactory<GoalSelectionModule> Factory { get { return factory; } }

        /// <summary>
        /// The goal structure update chosen for these drive strengths; null when the module is
        /// dead or has no decision network, or when no action is more active than all the others.
        /// </summary>
        internal GoalStructureUpdateActionChunk ChooseGoalUpdate(ActivationCollection driveStrengths)
        {
            if (!IsAlive || DecisionNetwork == null)
                return null;
            DecisionNetwork.Input = driveStrengths;
            DecisionNetwork.PropagateActivation();
            List<ActivationTuple> ranked = DecisionNetwork.Output.OrderByDescending(t => t.ACTIVATION).Take(2).ToList();
            if (ranked.Count == 0 || (ranked.Count > 1 && ranked[1].ACTIVATION >= ranked[0].ACTIVATION))
                return null;
            return ranked[0].WORLD_OBJECT as GoalStructureUpdateActionChunk;
        }

        /// <summary>
        /// Generates a goal selection module from its arguments, matched by type: the agent's
        /// world ID (which must be given) and ClarionComponentParameters.
        /// </summary>
        private class GoalSelectionModuleFactory : IimplicitComponentFactory<GoalSelectionModule>
        {
            public GoalSelectionModule Generate(params object[] parameters)
            {
                Guid agentID = Guid.Empty;
                ClarionComponentParameters pars = null;
                foreach (object o in parameters)
                {
                    if (o is Guid) agentID = (Guid)o;
                    else if (o is ClarionComponentParameters) pars = (ClarionComponentParameters)o;
                }
                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this module is being attached in order to generate the module");
                return new GoalSelectionModule(agentID, new ClarionComponentParameters(pars ?? g_p));
            }
        }
    }
}
