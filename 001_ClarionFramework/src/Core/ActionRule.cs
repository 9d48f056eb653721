using System;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A rule of the ACS top level, which recommends its action for the inputs it supports.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class ActionRule : Rule
    {
        public enum SelectionTypes { SUPPORT, UTILITY }

        public enum UtilityOptions { BENEFIT_LESS_COST }

        /// <summary>
        /// Parameters of action rules.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class ActionRuleParameters : ClarionComponentParameters
        {
            public ActionRuleParameters(bool isGlobal = false) : base(isGlobal)
            {
                UTILITY_OPTION = UtilityOptions.BENEFIT_LESS_COST;
                SELECTION_TYPE = SelectionTypes.SUPPORT;
                BENEFIT_CONSTANT = 1;
                COST_CONSTANT = 1;
                V = 1;
                C7 = 1;
                C8 = 2;
                POSITIVE_MATCH_THRESHOLD = 0.5;
                DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = 0.5;
                DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = 1;
                PARTIAL_MATCH_THRESHOLD = 1;
                INITIAL_BLA = 0;
                C = 2;
                D = 0.5;
                WEIGHT = 1;
                INFORMATION_GAIN_OPTION = Rule.IGOptions.PERFECT;
                C1 = 1;
                C2 = 2;
            }

            public ActionRuleParameters(ActionRuleParameters p, bool isGlobal = false) : base(p, isGlobal)
            {
                UTILITY_OPTION = p.UTILITY_OPTION;
                SELECTION_TYPE = p.SELECTION_TYPE;
                BENEFIT_CONSTANT = p.BENEFIT_CONSTANT;
                COST_CONSTANT = p.COST_CONSTANT;
                V = p.V;
                C7 = p.C7;
                C8 = p.C8;
                POSITIVE_MATCH_THRESHOLD = p.POSITIVE_MATCH_THRESHOLD;
                PARTIAL_MATCH_THRESHOLD = p.PARTIAL_MATCH_THRESHOLD;
                DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = p.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD;
                DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = p.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD;
                PARTIAL_MATCH_ON = p.PARTIAL_MATCH_ON;
                INITIAL_BLA = p.INITIAL_BLA;
                C = p.C;
                D = p.D;
                WEIGHT = p.WEIGHT;
                INFORMATION_GAIN_OPTION = p.INFORMATION_GAIN_OPTION;
                C1 = p.C1;
                C2 = p.C2;
            }

            [DataMember] public UtilityOptions UTILITY_OPTION { get; set; }
            [DataMember] public SelectionTypes SELECTION_TYPE { get; set; }
            [DataMember] public double BENEFIT_CONSTANT { get; set; }
            [DataMember] public double COST_CONSTANT { get; set; }
            [DataMember] public double V { get; set; }
            /// <summary>Added to the positive matches in the benefit, (C7 + PM) / (C8 + PM + NM).</summary>
            [DataMember] public double C7 { get; set; }
            [DataMember] public double C8 { get; set; }
            /// <summary>The feedback at or above which a choice counts as a positive match.</summary>
            [DataMember] public double POSITIVE_MATCH_THRESHOLD { get; set; }
            /// <summary>The share of matched dimensions a partial match needs to give support.</summary>
            [DataMember] public double PARTIAL_MATCH_THRESHOLD { get; set; }
            [DataMember] public double DEFAULT_PARTIAL_MATCH_ON_THRESHOLD { get; set; }
            [DataMember] public double DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD { get; set; }
            [DataMember] public bool PARTIAL_MATCH_ON { get; set; }
            [DataMember] public double INITIAL_BLA { get; set; }
            [DataMember] public double C { get; set; }
            [DataMember] public double D { get; set; }
            [DataMember] public double WEIGHT { get; set; }
            [DataMember] public Rule.IGOptions INFORMATION_GAIN_OPTION { get; set; }
            /// <summary>The constants of the information gain, log2((PM + C1) / (PM + NM + C2)).</summary>
            [DataMember] public double C1 { get; set; }
            [DataMember] public double C2 { get; set; }
        }

        [DataMember(Name = "MatchDelegate")]
        private readonly PositiveMatchDeterminer matchMethod;

        protected ActionRule(ActionRuleParameters pars, ActionChunk action, PositiveMatchDeterminer matchMethod = null, EligibilityChecker elMethod = null)
            : base(pars, action, elMethod)
        {
            this.matchMethod = matchMethod;
        }

        public new ActionRuleParameters Parameters { get { return (ActionRuleParameters)base.Parameters; } }

        public ActionChunk Action { get { return (ActionChunk)OutputChunk; } }

        public Guid ActionChunkID { get { return OutputChunkID; } }

        /// <summary>
        /// A rule applies to an input only when it supports it.
        /// </summary>
        public override bool IsEligible(ActivationCollection si)
        {
            return base.IsEligible(si) && CalculateSupport(si) > 0;
        }

        /// <summary>
        /// 1 when the condition matches the input. With partial matching on, the share of matched
        /// dimensions, if it reaches PARTIAL_MATCH_THRESHOLD; otherwise 0.
        /// </summary>
        public virtual double CalculateSupport(ActivationCollection currentInput)
        {
            double m = GeneralizedCondition.MatchDegree(currentInput, MinimumActivation);
            if (Parameters.PARTIAL_MATCH_ON)
                return m >= Parameters.PARTIAL_MATCH_THRESHOLD ? m : 0;
            return m >= 1 ? 1 : 0;
        }

        /// <summary>
        /// The benefit (C7 + PM) / (C8 + PM + NM) scaled by BENEFIT_CONSTANT, less v times the
        /// cost scaled by COST_CONSTANT.
        /// </summary>
        public virtual double CalculateUtility(double cost, double v)
        {
            double benefit = (Parameters.C7 + PositiveMatch) / (Parameters.C8 + PositiveMatch + NegativeMatch);
            return Parameters.BENEFIT_CONSTANT * benefit - v * Parameters.COST_CONSTANT * cost;
        }

        protected override bool Matches(ActivationCollection si)
        {
            return CalculateSupport(si) > 0;
        }

        protected override bool IsPositiveMatch(double feedback, SensoryInformation si)
        {
            return (matchMethod != null) ? matchMethod(si, this) : feedback >= Parameters.POSITIVE_MATCH_THRESHOLD;
        }
    }
}
