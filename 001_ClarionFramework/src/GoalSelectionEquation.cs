using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// The decision network of a goal selection module. Its inputs are drive strengths, its
    /// outputs goal structure update action chunks; each output's activation is the sum of the
    /// input drive strengths, each weighed by its relevance to that output (0 unless set).
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class GoalSelectionEquation : ImplicitComponent
    {
        private static readonly GoalSelectionEquationFactory factory = new GoalSelectionEquationFactory();
        private static ImplicitComponentParameters g_p = new ImplicitComponentParameters(true);

        /// <summary>
        /// The relevances by output, then by the drive's strength pair.
        /// </summary>
        [DataMember(Name = "Relevances")]
        private readonly Dictionary<Guid, Dictionary<Guid, double>> relevances = new Dictionary<Guid, Dictionary<Guid, double>>();

        private GoalSelectionEquation(ImplicitComponentParameters pars)
            : base(pars) { }

        public static IimplicitComponentFactory<GoalSelectionEquation> Factory { get { return factory; } }

        /// <summary>
        /// Sets how much the drive's strength counts toward the output's activation.
        /// </summary>
        public void SetRelevance(IWorldObject output, Drive drive, double relevance)
        {
            if (!relevances.ContainsKey(output.WorldID))
                relevances[output.WorldID] = new Dictionary<Guid, double>();
            relevances[output.WorldID][drive.GetDriveStrength().WorldID] = relevance;
        }

        public override void PropagateActivation()
        {
            foreach (Guid o in Output.UnboxedCollection.Keys.ToList())
            {
                Dictionary<Guid, double> r;
                Output[o] = relevances.TryGetValue(o, out r) ? r.Sum(d => d.Value * Input[d.Key]) : 0;
            }
        }

        /// <summary>
        /// Generates a goal selection equation; of its arguments it takes ImplicitComponentParameters.
        /// </summary>
        private class GoalSelectionEquationFactory : IimplicitComponentFactory<GoalSelectionEquation>
        {
            public GoalSelectionEquation Generate(params object[] parameters)
            {
                ImplicitComponentParameters pars = parameters.OfType<ImplicitComponentParameters>().LastOrDefault();
                return new GoalSelectionEquation(new ImplicitComponentParameters(pars ?? g_p));
            }
        }
    }
}
