using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A rule: a condition and the chunk it leads to, with the match statistics that refinement
    /// reads.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class Rule : ClarionComponent
    {
        /// <summary>
        /// How the information gain of a rule is measured: against a rule with no statistics
        /// (PERFECT) or against the match-all rule (NEGETIVE_FOCUS). Under any other option
        /// refinement leaves a rule as it is.
        /// </summary>
        public enum IGOptions { PERFECT, NEGETIVE_FOCUS, DivideByNumberOfDimensions }

        [DataMember(Name = "Condition")]
        private readonly ConditionChunk condition = new ConditionChunk();
        [DataMember(Name = "OutputChunk")]
        private readonly Chunk output;
        [DataMember(Name = "Children")]
        private readonly HashSet<Rule> children = new HashSet<Rule>();
        [DataMember(Name = "BackLinks")]
        private readonly HashSet<Rule> backLinks = new HashSet<Rule>();
        [DataMember(Name = "TimeStamps")]
        private readonly List<long> timeStamps = new List<long>();
        private readonly object statLock = new object();
        private double pm;
        private double nm;

        protected Rule(ClarionComponentParameters pars, Chunk output, EligibilityChecker elChecker = null)
            : base(pars, elChecker)
        {
            this.output = output;
        }

        public ConditionChunk GeneralizedCondition { get { return condition; } }

        public Chunk OutputChunk { get { return output; } }

        public Guid OutputChunkID { get { return output.WorldID; } }

        /// <summary>
        /// The more specific rules this rule covers in the rule store.
        /// </summary>
        public ICollection<Rule> Children { get { return children; } }

        /// <summary>
        /// The rules this rule is a variation of.
        /// </summary>
        public ICollection<Rule> BackLinks { get { return backLinks; } }

        public bool InRuleStore { get; set; }

        public double PositiveMatch { get { lock (statLock) return pm; } set { lock (statLock) pm = value; } }

        public double NegativeMatch { get { lock (statLock) return nm; } set { lock (statLock) nm = value; } }

        /// <summary>
        /// The number of choices the rule took part in.
        /// </summary>
        public int AssociatedEdges { get { lock (timeStamps) return timeStamps.Count; } }

        public void AddTimeStamp(long ts)
        {
            lock (timeStamps)
                timeStamps.Add(ts);
        }

        public void ResetStatistics()
        {
            PositiveMatch = 0;
            NegativeMatch = 0;
        }

        /// <summary>
        /// Whether this rule leads to the same chunk as the other and matches every input the
        /// other matches.
        /// </summary>
        public bool Covers(Rule r)
        {
            return r.OutputChunkID == OutputChunkID && r.GeneralizedCondition.IsCoveredBy(condition);
        }

        /// <summary>
        /// Whether the rule's condition matches the input fully.
        /// </summary>
        protected virtual bool Matches(ActivationCollection si)
        {
            return condition.MatchDegree(si, MinimumActivation) >= 1;
        }

        /// <summary>
        /// For a choice of this rule's output on an input the rule matches: a positive match when
        /// the feedback reaches the positive match threshold, a negative one otherwise.
        /// </summary>
        public virtual void UpdateMatchStatistics(double feedback, SensoryInformation si, Guid chosenAction, double weight)
        {
            if (chosenAction != OutputChunkID || !Matches(si))
                return;
            if (IsPositiveMatch(feedback, si))
                PositiveMatch += weight;
            else
                NegativeMatch += weight;
        }

        protected abstract bool IsPositiveMatch(double feedback, SensoryInformation si);

        protected double MinimumActivation
        {
            get
            {
                Agent a = World.GetAgent(AgentID);
                return a == null ? Agent.GlobalParameters.MIN_ACTIVATION : a.Parameters.MIN_ACTIVATION;
            }
        }

        /// <summary>
        /// The agent whose subsystem holds the rule, once committed.
        /// </summary>
        internal Guid AgentID { get; set; }

        /// <summary>
        /// log2((PM + c1) / (PM + NM + c2)) of the rule, less the same measure of the other rule
        /// (of a rule with no statistics, when none is given).
        /// </summary>
        public static double CalculateInformationGain(Rule r, Rule against = null)
        {
            double c1 = 1, c2 = 2;
            if (r is ActionRule)
            {
                c1 = ((ActionRule)r).Parameters.C1;
                c2 = ((ActionRule)r).Parameters.C2;
            }
            double apm = (against == null) ? 0 : against.PositiveMatch;
            double anm = (against == null) ? 0 : against.NegativeMatch;
            return Math.Log((r.PositiveMatch + c1) / (r.PositiveMatch + r.NegativeMatch + c2), 2)
                - Math.Log((apm + c1) / (apm + anm + c2), 2);
        }
    }

    /// <summary>
    /// A rule of the non-action-centred subsystem.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class AssociativeRule : Rule
    {
        protected AssociativeRule(ClarionComponentParameters pars, Chunk conclusion, EligibilityChecker elChecker = null)
            : base(pars, conclusion, elChecker) { }
    }
}
