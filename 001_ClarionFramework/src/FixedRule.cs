using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    /// <summary>
    /// A fixed action rule: it holds for every input (its condition is the null pair) and its
    /// support comes from the SupportCalculator it is given, or from its condition without one.
    /// Learning never refines it.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class FixedRule : ActionRule
    {
        private static readonly FixedRuleFactory factory = new FixedRuleFactory();
        private static ActionRuleParameters g_p = new ActionRuleParameters(true);

        [DataMember(Name = "SupportCalculatorDelegate")]
        private readonly SupportCalculator sc;

        private FixedRule(ActionRuleParameters pars, ActionChunk action, SupportCalculator supportMethod, PositiveMatchDeterminer matchMethod, EligibilityChecker elMethod)
            : base(pars, action, matchMethod, elMethod)
        {
            sc = supportMethod;
            GeneralizedCondition.Add(DimensionValuePair.NULL_DV_PAIR, true);
        }

        public static IActionRuleFactory<FixedRule> Factory { get { return factory; } }

        public static ActionRuleParameters GlobalParameters { get { return g_p; } }

        public override double CalculateSupport(ActivationCollection currentInput)
        {
            return (sc != null) ? sc(currentInput, this) : base.CalculateSupport(currentInput);
        }

        /// <summary>
        /// Generates a fixed rule from its arguments, matched by type: the action chunk (which
        /// must be given), a SupportCalculator, a PositiveMatchDeterminer, an EligibilityChecker
        /// and ActionRuleParameters.
        /// </summary>
        private class FixedRuleFactory : IActionRuleFactory<FixedRule>
        {
            public FixedRule Generate(params object[] parameters)
            {
                ActionChunk action = null;
                SupportCalculator sc = null;
                PositiveMatchDeterminer pm = null;
                EligibilityChecker em = null;
                ActionRuleParameters pars = null;
                foreach (object o in parameters)
                {
                    if (o is ActionChunk) action = (ActionChunk)o;
                    else if (o is SupportCalculator) sc = (SupportCalculator)o;
                    else if (o is PositiveMatchDeterminer) pm = (PositiveMatchDeterminer)o;
                    else if (o is EligibilityChecker) em = (EligibilityChecker)o;
                    else if (o is ActionRuleParameters) pars = (ActionRuleParameters)o;
                }
                if (action == null)
                    throw new ArgumentException("The action chunk associated with the rule MUST be specified as a parameter for the rule to be generated.");
                pars = new ActionRuleParameters(pars ?? GlobalParameters);
                FixedRule r = new FixedRule(pars, action, sc, pm, em);
                List<object> fp = new List<object> { pars, action };
                if (sc != null) fp.Add(sc);
                if (pm != null) fp.Add(pm);
                if (em != null) fp.Add(em);
                r.FactoryParameters = fp.ToArray();
                return r;
            }
        }
    }
}
