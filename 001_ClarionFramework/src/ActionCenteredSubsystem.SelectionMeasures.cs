/*
 * Scores candidate actions for the action-centered subsystem and picks one of them at random.
 * PerformCombination starts from bottom-level values in fSelect and weights each level, either by
 * a fixed measure or by each rule store's match record. It then reads the three rule stores under
 * a read lock, keeps the best score per action chunk for each store, and writes weighted sums back
 * into fSelect. Every rule that contributed is recorded in usageCandidates. AdjustSelectionMeasure
 * blends a new value with an old one, and the three Boltzmann methods turn scores into exponential
 * weights using SELECTION_TEMPERATURE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using Clarion.Framework.Core.Emotion;

namespace Clarion.Framework
{
    /// <summary>
    /// Action-centered subsystem (ACS) specification.
    /// </summary>
    public sealed partial class ActionCenteredSubsystem
        : 
        ISubscribes<ParameterChangeRequestedEventArgs>,
        ISubscribes<SensoryInformationPerceivedEventArgs>,
        ISubscribes<GoalStructureUpdatedEventArgs>,
        ISubscribes<WorkingMemoryUpdateRequestedEventArgs>,
        ISubscribes<WorkingMemoryUpdatedEventArgs>,
        ISubscribes<LearningRequestedEventArgs>,
        ISubscribes<ReasoningCompletedEventArgs>,
        ISubscribes<RetrieveCompletedEventArgs>,
        ISubscribes<TimingHoldRequestedEventArgs>,
        IPublishes<ParameterChangeRequestedEventArgs>,
        IPublishes<WorkingMemoryUpdatedEventArgs>,
        IPublishes<WorkingMemoryUpdateRequestedEventArgs>,
        IPublishes<GoalStructureUpdateRequestedEventArgs>,
        IPublishes<ReasoningRequestedEventArgs>,
        IPublishes<RetrieveRequestedEventArgs>,
        IPublishes<TimingHoldRequestedEventArgs>,
        IPublishes<ExternalActionRecommendedEventArgs>, 
        IPublishes<PerceivedSensoryInformationModifiedEventArgs>, 
        IPublishes<ActionPotentialUpdatedEventArgs>, 
        IDefinesAgentMetaInfo
    {
        /// <summary>
        /// Both dictionaries are changed in place and keyed by action chunk ID. On entry fSelect
        /// holds bottom-level values. On return it holds a combined value for every chunk that the
        /// bottom level or any eligible rule put forward.
        /// </summary>
        private void PerformCombination(Dictionary<Guid, List<ClarionComponent>> usageCandidates, Dictionary<Guid, double> fSelect)
        {
            // Each level weight is the level's share times (A + B * that level's MCS selection
            // measure), so the metacognitive measure scales the share linearly.
            double BL_COMBINE_WEIGHT, RER_COMBINE_WEIGHT, IRL_COMBINE_WEIGHT, FR_COMBINE_WEIGHT;
            // In FIXED mode the share is the configured fixed measure. For example, FIXED_BL 0.5
            // with A 1, B 1 and MCS_BL 0 gives a bottom-level weight of 0.5.
            if (Parameters.LEVEL_SELECTION_OPTION == LevelSelectionOptions.FIXED)
            {
                BL_COMBINE_WEIGHT
                    = Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE * (Parameters.A + Parameters.B * Parameters.MCS_BL_SELECTION_MEASURE);
                RER_COMBINE_WEIGHT
                    = Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE * (Parameters.A + Parameters.B * Parameters.MCS_RER_SELECTION_MEASURE);
                IRL_COMBINE_WEIGHT
                    = Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE * (Parameters.A + Parameters.B * Parameters.MCS_IRL_SELECTION_MEASURE);
                FR_COMBINE_WEIGHT
                    = Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE * (Parameters.A + Parameters.B * Parameters.MCS_FR_SELECTION_MEASURE);
            }
            else
            {
                // In variable mode each store's share starts as beta times (C3 + positive matches)
                // / (C4 + positive + negative matches). For example, C3 1, C4 2, 3 positive and 1
                // negative give 4/6, which is about 0.667, and beta 2 makes it about 1.333.
                double RS_BL = Parameters.VARIABLE_BL_BETA * ((Parameters.C3 + idns.PositiveMatch) / (Parameters.C4 + idns.PositiveMatch + idns.NegativeMatch));
                double RS_RER = Parameters.VARIABLE_RER_BETA * ((Parameters.C3 + rers.PositiveMatch) / (Parameters.C4 + rers.PositiveMatch + rers.NegativeMatch));
                double RS_IRL = Parameters.VARIABLE_IRL_BETA * ((Parameters.C3 + irls.PositiveMatch) / (Parameters.C4 + irls.PositiveMatch + irls.NegativeMatch));
                double RS_FR = Parameters.VARIABLE_FR_BETA * ((Parameters.C3 + frs.PositiveMatch) / (Parameters.C4 + frs.PositiveMatch + frs.NegativeMatch));

                // Each raw share is divided by the sum of all four, so the shares add up to 1
                // before the MCS factor is applied. If all four are zero, the double division
                // yields NaN.
                BL_COMBINE_WEIGHT
                    = (RS_BL / 
                        (RS_BL + RS_RER + RS_IRL + RS_FR)) *
                            (Parameters.A + Parameters.B * Parameters.MCS_BL_SELECTION_MEASURE);
                RER_COMBINE_WEIGHT
                    = (RS_RER /
                        (RS_BL + RS_RER + RS_IRL + RS_FR)) *
                            (Parameters.A + Parameters.B * Parameters.MCS_RER_SELECTION_MEASURE);
                IRL_COMBINE_WEIGHT
                    = (RS_IRL /
                        (RS_BL + RS_RER + RS_IRL + RS_FR)) *
                            (Parameters.A + Parameters.B * Parameters.MCS_IRL_SELECTION_MEASURE);
                FR_COMBINE_WEIGHT
                    = (RS_FR /
                        (RS_BL + RS_RER + RS_IRL + RS_FR)) *
                            (Parameters.A + Parameters.B * Parameters.MCS_FR_SELECTION_MEASURE);
            }
            #region --Rules--
            // All reads of the rule stores, and the writes to rule timestamps, happen between this
            // read lock and its release below.
            _rlocker.EnterReadLock();
            ////////////////////
            // prepare default candidates from RER rules
            var recCandidateRER = new Dictionary<Guid, double>();
            // Only eligible rules count, and each one is stamped with the input's time stamp.
            // Every eligible rule is appended to its chunk's usage list, so several rules can be
            // listed for one chunk. The score kept per chunk is the highest among those rules,
            // starting from 0.0, so a chunk whose rules all score below zero keeps 0.0.
            foreach (var curRule in rers.GetCandidates(ca_input, aID))
            {
                if (curRule.IsEligible(ca_input))
                {
                    curRule.LastEligibleTimeStamp = ca_input.TimeStamp;
                    if (!usageCandidates.ContainsKey(curRule.ActionChunkID)) usageCandidates.Add(curRule.ActionChunkID, new List<ClarionComponent>());
                    usageCandidates[curRule.ActionChunkID].Add(curRule);
                    if (!recCandidateRER.ContainsKey(curRule.ActionChunkID)) recCandidateRER[curRule.ActionChunkID] = 0.0;
                    // SUPPORT rules are scored against the current input. Any other selection type
                    // uses the rule's utility, computed with the given constants.
                    if (curRule.Parameters.SELECTION_TYPE == ActionRule.SelectionTypes.SUPPORT)
                    {
                        double crisp = curRule.CalculateSupport(ca_input);
                        if (crisp > recCandidateRER[curRule.ActionChunkID]) recCandidateRER[curRule.ActionChunkID] = crisp;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible "
                            + "given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + curRule
                            + "\r\nThe action associated with this rule is being recommended for action selection using the rule support measure");
                    }
                    else
                    {
                        double crisp = curRule.CalculateUtility(0.35, 1.0);
                        if (crisp > recCandidateRER[curRule.ActionChunkID]) recCandidateRER[curRule.ActionChunkID] = crisp;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible "
                            + "given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + curRule
                            + "\r\nThe action associated with this rule is being recommended for action selection using the utility measure");
                    }
                }
            }
            // prepare default candidates from IRL rules
            var recCandidateIRL = new Dictionary<Guid, double>();
            // Scores IRL rules the same way as RER rules, into their own dictionary, so the two
            // stores stay separate until they are weighted.
            foreach (var curRule in irls.GetCandidates(ca_input, aID))
            {
                if (curRule.IsEligible(ca_input))
                {
                    curRule.LastEligibleTimeStamp = ca_input.TimeStamp;
                    if (!usageCandidates.ContainsKey(curRule.ActionChunkID)) usageCandidates.Add(curRule.ActionChunkID, new List<ClarionComponent>());
                    usageCandidates[curRule.ActionChunkID].Add(curRule);
                    if (!recCandidateIRL.ContainsKey(curRule.ActionChunkID)) recCandidateIRL[curRule.ActionChunkID] = 0.0;
                    if (curRule.Parameters.SELECTION_TYPE == ActionRule.SelectionTypes.SUPPORT)
                    {
                        double crisp = curRule.CalculateSupport(ca_input);
                        if (crisp > recCandidateIRL[curRule.ActionChunkID]) recCandidateIRL[curRule.ActionChunkID] = crisp;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible "
                            + "given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n"  + curRule
                            + "\r\nThe action associated with this rule is being recommended for action selection using the rule support measure");
                    }
                    else
                    {
                        double crisp = curRule.CalculateUtility(0.35, 1.0);
                        if (crisp > recCandidateIRL[curRule.ActionChunkID]) recCandidateIRL[curRule.ActionChunkID] = crisp;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible "
                            + "given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n"  + curRule
                            + "\r\nThe action associated with this rule is being recommended for action selection using the utility measure");
                    }
                }
            }
            // prepare default candidates from fixed rules
            var recCandidateFR = new Dictionary<Guid, double>();
            // Scores fixed rules in the same way, into a third dictionary.
            foreach (var curRule in frs.GetCandidates(ca_input, aID))
            {
                if (curRule.IsEligible(ca_input))
                {
                    curRule.LastEligibleTimeStamp = ca_input.TimeStamp;
                    if (!usageCandidates.ContainsKey(curRule.ActionChunkID)) usageCandidates.Add(curRule.ActionChunkID, new List<ClarionComponent>());
                    usageCandidates[curRule.ActionChunkID].Add(curRule);
                    if (!recCandidateFR.ContainsKey(curRule.ActionChunkID)) recCandidateFR[curRule.ActionChunkID] = 0.0;
                    if (curRule.Parameters.SELECTION_TYPE == ActionRule.SelectionTypes.SUPPORT)
                    {
                        double crisp = curRule.CalculateSupport(ca_input);
                        if (crisp > recCandidateFR[curRule.ActionChunkID]) recCandidateFR[curRule.ActionChunkID] = crisp;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible "
                            + "given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + curRule
                            + "\r\nThe action associated with this rule is being recommended for action selection using the rule support measure");
                    }
                    else
                    {
                        double crisp = curRule.CalculateUtility(0.35, 1.0);
                        if (crisp > recCandidateFR[curRule.ActionChunkID]) recCandidateFR[curRule.ActionChunkID] = crisp;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible "
                            + "given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + curRule
                            + "\r\nThe action associated with this rule is being recommended for action selection using the utility measure");
                    }
                }
            }
            // After the lock is released, only the local dictionaries and fSelect are touched.
            _rlocker.ExitReadLock();
            ////////////////////
            // combine recommendation sets
            foreach (Guid g in fSelect.Keys.ToList())
            {
                // The loop runs over a copied key list because fSelect is written inside it. A
                // store with no entry for the chunk leaves its out value at 0, so that term adds
                // nothing. Matched entries are removed from the rule dictionaries so the later
                // loops don't overwrite this sum. For example, BL 0.6 at weight 0.5 plus RER 0.8
                // at weight 0.3 gives 0.3 + 0.24 = 0.54.
                double tmpRER, tmpIRL, tmpFR;
                if (recCandidateRER.TryGetValue(g, out tmpRER))
                    recCandidateRER.Remove(g);
                if (recCandidateIRL.TryGetValue(g, out tmpIRL))
                    recCandidateIRL.Remove(g);
                if (recCandidateFR.TryGetValue(g, out tmpFR))
                    recCandidateFR.Remove(g);
                fSelect[g] = fSelect[g] * BL_COMBINE_WEIGHT + tmpRER * RER_COMBINE_WEIGHT + tmpIRL * IRL_COMBINE_WEIGHT + tmpFR * FR_COMBINE_WEIGHT;
            }
            // These chunks had no bottom-level value, so the bottom-level term is left out. Only
            // the IRL and FR dictionaries are changed here, not the one being enumerated, and
            // adding new keys to fSelect is fine because fSelect is not being enumerated.
            foreach (Guid g in recCandidateRER.Keys)
            {
                double tmpIRL, tmpFR;
                if (recCandidateIRL.TryGetValue(g, out tmpIRL))
                    recCandidateIRL.Remove(g);
                if (recCandidateFR.TryGetValue(g, out tmpFR))
                    recCandidateFR.Remove(g);

                fSelect[g] = recCandidateRER[g] * RER_COMBINE_WEIGHT + tmpIRL * IRL_COMBINE_WEIGHT + tmpFR * FR_COMBINE_WEIGHT;
            }
            // The remaining IRL chunks had neither a bottom-level nor an RER entry. Their FR
            // matches are removed so the last loop skips them.
            foreach (Guid g in recCandidateIRL.Keys)
            {
                double tmpFR;
                if (recCandidateFR.TryGetValue(g, out tmpFR))
                    recCandidateFR.Remove(g);

                fSelect[g] = recCandidateIRL[g] * IRL_COMBINE_WEIGHT + tmpFR * FR_COMBINE_WEIGHT;
            }
            // Whatever is left here was recommended only by fixed rules.
            foreach (Guid g in recCandidateFR.Keys)
            {
                fSelect[g] = recCandidateFR[g] * FR_COMBINE_WEIGHT;
            }
            #endregion
        }

        /// <summary>
        /// Exponential smoothing: PERSISTENCE 0.2 with current 1.0 and last 0.5 gives 0.8 + 0.1 =
        /// 0.9. PERSISTENCE 0 returns current unchanged, and 1 returns last.
        /// </summary>
        private double AdjustSelectionMeasure(double current, double last)
        {
            return (1 - Parameters.PERSISTENCE) * current
                + Parameters.PERSISTENCE * last;
        }

        /// <summary>
        /// Expects at least one candidate. Scores are sorted highest first and divided by their
        /// sum. Each is then exponentiated over the temperature, and a uniform draw over the total
        /// picks the entry where the running sum comes within SELECTION_THRESHOLD of the draw.
        /// </summary>
        private Guid Select(Dictionary<Guid, double> candidates)
        {
            var normalized = candidates.OrderByDescending(t => t.Value);

            double normalFactor = normalized.Sum(t => t.Value);
            // normalized is a deferred query, so the sort is rerun by each Sum and again by
            // GetEnumerator below.
            double boltzSumm = normalized.Sum(t => Math.Exp((t.Value / normalFactor) / Parameters.SELECTION_TEMPERATURE));

            var enumerator = normalized.GetEnumerator();
            enumerator.MoveNext();
            // For example, values 3 and 1 at temperature 1 give exp(0.75) ≈ 2.117 and exp(0.25) ≈
            // 1.284, for a total of about 3.401. With threshold 0, a draw of 1.0 stops at the
            // first entry. A draw of 2.5 exceeds 2.117 by 0.383, so the walk moves on to the
            // second entry (running sum about 3.401) and stops there.
            double number = aRand.NextDouble() * boltzSumm;
            double cumulative = Math.Exp((enumerator.Current.Value / normalFactor) / Parameters.SELECTION_TEMPERATURE);
            // Because of the &&, the enumerator only advances while the draw still exceeds the
            // running sum by more than the threshold. A positive threshold therefore favours the
            // higher-scored entries seen earlier.
            while (number - cumulative > Parameters.SELECTION_THRESHOLD && enumerator.MoveNext())
            {
                cumulative += Math.Exp((enumerator.Current.Value / normalFactor) / Parameters.SELECTION_TEMPERATURE);
            }

            return enumerator.Current.Key;
        }

        /// <summary>
        /// Unlike Select, values are not divided by their sum before being exponentiated. The
        /// weights are then divided by their total so they add up to 1 in descending score order.
        /// For example, values 1 and 0 at temperature 1 give about 0.731 and 0.269.
        /// </summary>
        private IEnumerable<KeyValuePair<Guid, double>> GetBoltzmannDistributed(Dictionary<Guid, double> candidates)
        {
            var asResult = candidates.OrderByDescending(t => t.Value)
                                     .Select(t => new KeyValuePair<Guid, double>(t.Key, Math.Exp(t.Value / Parameters.SELECTION_TEMPERATURE)));

            // The total is computed now, but the returned sequence is lazy and reads candidates
            // again each time it is enumerated.
            double boltzSumm = asResult.Sum(t => t.Value);

            return asResult.Select(t => 
                new KeyValuePair<Guid, double>(t.Key, t.Value / boltzSumm));
        }

        /// <summary>
        /// Every candidate is exponentiated over the temperature, while chosenActivation is used
        /// exactly as passed. The sort has no effect on the sum.
        /// </summary>
        public double GetBoltzmannProbability(double chosenActivation, ICollection<double> candidates)
        {
            var normalized = candidates.OrderByDescending(t => t)
                                       .Select(t => Math.Exp(t / Parameters.SELECTION_TEMPERATURE));

            double normalFactor = normalized.Sum();

            return chosenActivation / normalFactor;
        }
    }
}
