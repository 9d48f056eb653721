using System.Linq;
using Clarion.Framework;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion
{
    /// <summary>
    /// Makes an agent's internals with their factories and puts them in the initializing state
    /// for the agent, from which Agent.Commit commits them.
    /// </summary>
    public static class AgentInitializer
    {
        public static T InitializeActionRule<T>(Agent agent, IActionRuleFactory<T> factory, params object[] parameters) where T : ActionRule
        {
            T r = factory.Generate(parameters);
            r.AgentID = agent.WorldID;
            agent.AddInitializingInternal(r, Agent.InternalContainers.ACTION_RULES);
            return r;
        }

        public static T InitializeImplicitDecisionNetwork<T>(Agent agent, IimplicitComponentFactory<T> factory, params object[] parameters) where T : ImplicitComponent
        {
            T n = factory.Generate(parameters);
            agent.AddInitializingInternal(n, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
            return n;
        }

        /// <summary>
        /// The drive's factory is given the agent's world ID besides the parameters.
        /// </summary>
        public static T InitializeDrive<T>(Agent agent, IDriveFactory<T> factory, params object[] parameters) where T : Drive
        {
            T d = factory.Generate(parameters.Concat(new object[] { agent.WorldID }).ToArray());
            agent.AddInitializingInternal(d, Agent.InternalContainers.DRIVES);
            return d;
        }

        /// <summary>
        /// A component for the drive, which Drive.Commit then gives to it; its factory is given
        /// the drive besides the parameters.
        /// </summary>
        public static T InitializeDriveComponent<T>(Drive drive, IimplicitComponentFactory<T> factory, params object[] parameters) where T : ImplicitComponent
        {
            return factory.Generate(parameters.Concat(new object[] { drive }).ToArray());
        }

        /// <summary>
        /// The module's factory is given the agent's world ID besides the parameters.
        /// </summary>
        public static T InitializeMetaCognitiveModule<T>(Agent agent, IimplicitComponentFactory<T> factory, params object[] parameters) where T : MetaCognitiveModule
        {
            T m = factory.Generate(parameters.Concat(new object[] { agent.WorldID }).ToArray());
            agent.AddInitializingInternal(m, Agent.InternalContainers.META_COGNITIVE_MODULES);
            return m;
        }

        /// <summary>
        /// A decision network for the module, which MetaCognitiveModule.Commit then gives to it;
        /// its factory is given the module besides the parameters.
        /// </summary>
        public static T InitializeMetaCognitiveDecisionNetwork<T>(MetaCognitiveModule module, IimplicitComponentFactory<T> factory, params object[] parameters) where T : ImplicitComponent
        {
            return factory.Generate(parameters.Concat(new object[] { module }).ToArray());
        }
    }
}
