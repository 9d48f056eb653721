/*
 * Chooses one action for the current sensory input ca_input. Candidate action measures come from
 * eligible implicit networks and, depending on the level-selection settings, are either combined
 * with rule knowledge or replaced by a rule group chosen at random. The measures are then shifted
 * for the action chosen last time, stored in prevEM, narrowed to one action type by a cumulative
 * probability draw, and passed to Select for the final pick. PerformBottumUpActivation turns
 * network outputs that are not action chunks into action activations, and SelectType draws which
 * knowledge group the top-down pass uses. Three reader-writer locks guard the networks, the rule
 * enumeration and prevEM, and the chosen action with its backing components is written back to
 * prevEM for the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Clarion.Framework.Templates;
using Clarion.Framework.Core;
using Clarion.Framework.Core.Emotion;

namespace Clarion.Framework
{
    public sealed partial class ActionCenteredSubsystem :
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
        #region Methods
        #region Choose Actions
        /// <summary>
        /// Returns the chosen action chunk's ID and its selection measure, or DO_NOTHING with 0
        /// when no action type wins the draw. It reads ca_input, idns, the rule groups and prevEM,
        /// and overwrites prevEM as its last step, so successive calls depend on each other's
        /// order.
        /// </summary>
        private Tuple<Guid, double> DoChooseAction()
        {

            //the final action intervals method of functioning for the ACS/ALS involves calculating
            //the weighted average of the level selection measures

            //bottum-up processing
            Dictionary<Guid, double> IDN_Recommendations = new Dictionary<Guid, double>();
            // C keeps the best top-level score per action, while m_a holds the measures that go
            // forward; m_a is later emptied and reused as the type-filtered set passed to Select.
            Dictionary<Guid, double> C = new Dictionary<Guid, double>();
            Dictionary<Guid, double> m_a = new Dictionary<Guid, double>();
            // Maps each action ID to the components that backed it; once an action is chosen,
            // these components are stamped and stored in prevEM.
            Dictionary<Guid, List<ClarionComponent>> rules = new Dictionary<Guid, List<ClarionComponent>>();

            

            // The read lock is held for the whole pass over idns. Every path through the loop must
            // reach the matching ExitReadLock below. A network still being committed is passed over.
            _idnlocker.EnterReadLock();
            foreach (ImplicitComponent idn in idns)
            {
                // A network that fails either test contributes nothing and keeps its old
                // LastEligibleTimeStamp.
                if (idn.IsReadOnly && idn.IsEligible(ca_input))
                {
                    // The time stamp is set before propagation, so it marks the network as
                    // eligible for this input even if none of its outputs become recommendations.
                    idn.LastEligibleTimeStamp = ca_input.TimeStamp;
                    // Input must be assigned before PropagateActivation so that Output reflects
                    // this input and not the previous one.
                    idn.Input = ca_input;
                    idn.PropagateActivation();
                    Dictionary<DimensionValuePair, double> odvs = new Dictionary<DimensionValuePair, double>();
                    foreach (KeyValuePair<Guid, double> item in idn.Output.UnboxedCollection.ToList())
                    {
                        IWorldObject reco = World.GetWorldObject(item.Key);
                        // Outputs that resolve to action chunks are direct recommendations; any
                        // other output is treated as a dimension-value pair and routed through
                        // PerformBottumUpActivation.
                        if (reco is ActionChunk)
                        {
                            if (IDN_Recommendations.ContainsKey(item.Key))
                            {
                                // Keeps the highest activation per action across networks, and
                                // records a network as backing the action only when it is the
                                // first or raises the maximum. For example, 0.4 then 0.7 records
                                // both networks, while 0.7 then 0.4 records only the first.
                                if (IDN_Recommendations[item.Key] < item.Value)
                                {
                                    IDN_Recommendations[item.Key] = item.Value;
                                    rules[item.Key].Add(idn);
                                }
                            }
                            else
                            {
                                IDN_Recommendations[item.Key] = item.Value;
                                rules[item.Key] = new List<ClarionComponent>();
                                rules[item.Key].Add(idn);
                            }
                        }
                        else //only bother if we're looking at dimension value pairs that aren't recognized actions, since there are no ActionChunks involved
                        {
                            // Several outputs can map to the same pair; only the strongest
                            // activation is kept.
                            if (odvs.ContainsKey(reco.AsDimensionValuePair))
                            {
                                if (odvs[reco.AsDimensionValuePair] < item.Value)
                                {
                                    odvs[reco.AsDimensionValuePair] = item.Value;
                                }
                            }
                            else
                            {
                                odvs[reco.AsDimensionValuePair] = item.Value;
                            }
                        }
                    }
                    
                    // Derived action activations merge by maximum like direct ones, but here the
                    // network is added to the action's list whatever its value.
                    foreach (Tuple<Guid, double> t in PerformBottumUpActivation(odvs))
                    {
                        if (!IDN_Recommendations.ContainsKey(t.Item1))
                            IDN_Recommendations.Add(t.Item1, t.Item2);
                        else
                        {
                            if (IDN_Recommendations[t.Item1] < t.Item2)
                                IDN_Recommendations[t.Item1] = t.Item2;
                        }

                        if (!rules.ContainsKey(t.Item1))
                            rules[t.Item1] = new List<ClarionComponent>();

                        rules[t.Item1].Add(idn);
                    }
                    
                    // odvs is emptied per network, so pairs from one network never mix with
                    // another's.
                    odvs.Clear();
                }
            }
            _idnlocker.ExitReadLock();
            

            // In COMBINED mode all bottom-level measures go to PerformCombination together with
            // their backing components, and no top-level group is drawn.
            if (Parameters.LEVEL_SELECTION_METHOD == ActionCenteredSubsystem.LevelSelectionMethods.COMBINED)
            {
                foreach (var dkvp in IDN_Recommendations)
                {
                    m_a[dkvp.Key] = dkvp.Value;
                }

                PerformCombination(rules, m_a);
                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") used weighted combination of the top and bottom levels for processing the sensory information that was perceived at time stamp " + ca_input.TimeStamp);
            }
            else
            {
                //top-down processing
                _rlocker.EnterReadLock();

                bool match_found = false;

                var candidates = SelectType();
                // candidates is null when SelectType draws the bottom level or hits no band. The
                // top level is also skipped when TOP_LEVEL_DECISION_TIME exceeds the limit, which
                // is MCS_MAXIMUM_DECISION_TIME unless that is -1, in which case
                // MAXIMUM_DECISION_TIME. In each of these cases match_found stays false and the
                // bottom-level measures are used.
                if (candidates != null && Parameters.TOP_LEVEL_DECISION_TIME <= (Parameters.MCS_MAXIMUM_DECISION_TIME != -1 ? Parameters.MCS_MAXIMUM_DECISION_TIME : Parameters.MAXIMUM_DECISION_TIME))
                {
                    while (candidates.MoveNext())
                    {
                        if (candidates.Current.IsEligible(ca_input))
                        {
                            // Every eligible rule is stamped here whether or not its action is
                            // finally chosen; AddTimeStamp further down applies only to the rules
                            // backing the chosen action.
                            candidates.Current.LastEligibleTimeStamp = ca_input.TimeStamp;

                            // On the first eligible rule the network entries are cleared, so once
                            // any rule matches, only rules back the chosen action.
                            if (!match_found)
                            {
                                match_found = true;
                                rules.Clear();
                            }

                            if (!rules.ContainsKey(candidates.Current.ActionChunkID))
                                rules.Add(candidates.Current.ActionChunkID, new List<ClarionComponent>());

                            rules[candidates.Current.ActionChunkID].Add(candidates.Current);

                            // s is the rule's score: support against the input, or the utility
                            // measure, depending on the rule's own SELECTION_TYPE.
                            double s = 0;
                            if (candidates.Current.Parameters.SELECTION_TYPE == ActionRule.SelectionTypes.SUPPORT)
                            {
                                s = candidates.Current.CalculateSupport(ca_input);
                                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + candidates.Current +
                                "\r\nThe action associated with this rule is being recommended for action selection using the rule support measure");
                            }
                            else
                            {
                                s = candidates.Current.CalculateUtility(0.35, 1);
                                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(aID) + ") is eligible given the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + candidates.Current +
                                "\r\nThe action associated with this rule is being recommended for action selection using the utility measure");
                            }

                            // Several rules can name the same action; the highest score wins.
                            if (C.ContainsKey(candidates.Current.ActionChunkID))
                            {
                                if (s > C[candidates.Current.ActionChunkID])
                                    C[candidates.Current.ActionChunkID] = s;
                            }
                            else
                                C[candidates.Current.ActionChunkID] = s;
                        }
                        // This sits outside the eligibility test, so it also runs for an
                        // ineligible rule whose action already has a score; it only ever copies
                        // C's current value.
                        if (C.ContainsKey(candidates.Current.ActionChunkID))
                            m_a[candidates.Current.ActionChunkID] = C[candidates.Current.ActionChunkID];
                    }
                }
                // When no rule matched, the bottom-level measures are used unchanged, the same
                // values the COMBINED branch starts from.
                if (!match_found)
                {
                    foreach (var dkvp in IDN_Recommendations)
                    {
                        m_a[dkvp.Key] = dkvp.Value;
                    }
                }
                _rlocker.ExitReadLock();
            }


            // BeH holds the measures after the previous-choice adjustment and is the pool every
            // action type is filtered from.
            Dictionary<Guid, double> BeH = new Dictionary<Guid, double>(m_a.Count);
            _pemlocker.EnterReadLock();
            // With a previous episode, the action chosen last time is adjusted with flag 1 and all
            // others with flag 0; without one, the measures are copied as they are. Each branch
            // exits the read lock itself, and the else branch releases it before copying because
            // prevEM is no longer needed.
            if (prevEM != null)
            {
                foreach (var dkvp in m_a)
                {
                    if (dkvp.Key == prevEM.ChosenActionID)
                        BeH[dkvp.Key] = AdjustSelectionMeasure(dkvp.Value, 1);
                    else
                        BeH[dkvp.Key] = AdjustSelectionMeasure(dkvp.Value, 0);
                }
                _pemlocker.ExitReadLock();
            }
            else
            {
                _pemlocker.ExitReadLock();
                foreach (var dkvp in m_a)
                {
                    BeH[dkvp.Key] = m_a[dkvp.Key];
                }
            }
            // m_a is emptied here and refilled with only the action type that wins the draw below.
            m_a.Clear();

            // One draw picks the action type, trying types in a fixed order: external, working
            // memory update, goal structure update, reasoning, retrieve, parameter change. Each
            // type present in BeH lowers max_prob by its probability and wins if rand_num has
            // reached the new max_prob; a type with no candidates takes no band. Example: with
            // external at 0.6 and working memory update at 0.3 both present, 0.5 picks external
            // (0.5 ≥ 0.4) and 0.2 picks working memory update (0.2 ≥ 0.1).
            double rand_num = aRand.NextDouble();
            double max_prob = 1.0;



            // These queries are lazy, so each is enumerated twice: once by Count and again when
            // its entries are copied.
            var externalQuery = BeH.Where(i => World.GetActionChunk(i.Key) is ExternalActionChunk);
            if(externalQuery.Count() > 0) //then there are external actions
                max_prob -= Parameters.EXTERNAL_ACTION_PROBABILITY;
            if (rand_num >= max_prob)
            {
                foreach (var dkvp in externalQuery)
                {
                    m_a[dkvp.Key] = dkvp.Value;
                }
                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to select from the external action chunks for the sensory information perceived at time stamp " + ca_input.TimeStamp);
            }
            else
            {
                var wmUpdateQuery = BeH.Where(i => World.GetActionChunk(i.Key) is WorkingMemoryUpdateActionChunk);
                if (wmUpdateQuery.Count() > 0) //then there are working memory update actions 
                    max_prob -= Parameters.WM_UPDATE_ACTION_PROBABILITY;
                if (rand_num >= max_prob)
                {
                    foreach (var dkvp in wmUpdateQuery)
                    {
                        m_a[dkvp.Key] = dkvp.Value;
                    }
                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to select from the working memory update action chunks for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                }
                else
                {
                    var gsUpdateQuery = BeH.Where(i => World.GetActionChunk(i.Key) is GoalStructureUpdateActionChunk);
                    if (gsUpdateQuery.Count() > 0) //then there are goal structure update actions
                        max_prob -= Parameters.GS_UPDATE_ACTION_PROBABILITY;
                    if (rand_num >= max_prob)
                    {
                        foreach (var dkvp in gsUpdateQuery)
                        {
                            m_a[dkvp.Key] = dkvp.Value;
                        }
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to select from the goal structure update action chunks for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                    }
                    else
                    {
                        var nacsRequestQuery = BeH.Where(i => World.GetActionChunk(i.Key) is ReasoningRequestActionChunk);
                        if (nacsRequestQuery.Count() > 0) //then there are NACS reasoning actions
                            max_prob -= Parameters.NACS_REASONING_ACTION_PROBABILITY;
                        if (rand_num >= max_prob)
                        {
                            foreach (var dkvp in nacsRequestQuery)
                            {
                                m_a[dkvp.Key] = dkvp.Value;
                            }
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to select from the NACS reasoning action chunks for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                        }
                        else
                        {
                            var nacsRetrieveQuery = BeH.Where(i => World.GetActionChunk(i.Key) is RetrieveRequestActionChunk);
                            if (nacsRetrieveQuery.Count() > 0) //then there are NACS retrieve actions
                                max_prob -= Parameters.NACS_RETRIEVE_ACTION_PROBABILITY;
                            if (rand_num >= max_prob)
                            {
                                foreach (var dkvp in nacsRetrieveQuery)
                                {
                                    m_a[dkvp.Key] = dkvp.Value;
                                }
                                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to select from the NACS retrieve action chunks for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                            }
                            else
                            {
                                var pacQuery = BeH.Where(i => World.GetActionChunk(i.Key) is ParameterChangeActionChunk);
                                if (pacQuery.Count() > 0) //then there are PAC actions
                                    max_prob -= Parameters.PARAMETER_CHANGE_ACTION_PROBABILITY;
                                // Parameter change is the last type tried; if rand_num is still
                                // below max_prob here, m_a stays empty and DO_NOTHING is
                                // recommended.
                                if (rand_num >= max_prob)
                                {
                                    foreach (var dkvp in pacQuery)
                                    {
                                        m_a[dkvp.Key] = dkvp.Value;
                                    }
                                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to select from the parameter action chunks for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                                }
                            }
                        }
                    }
                }
            }

            double selection_value = 0;
            Guid bestaID;
            // An empty rules list is stored for DO_NOTHING so that the rules[bestaID] lookup below
            // finds an entry, and the result carries 0 as its measure.
            if (m_a.Count == 0) //no action type was chosen, so recommend doing nothing
            {
                bestaID = ExternalActionChunk.DO_NOTHING.WorldID;
                rules[bestaID] = new List<ClarionComponent>();
                Trace.WriteLineIf(World.LoggingSwitch.TraceError, "The ACS (in agent " + Agent.TryGetName(aID) + ") was unable to decide on an action type to use for the sensory information perceived at time stamp " + ca_input.TimeStamp + " and so it is recommending the \"DO NOTHING\" action chunk" );
            }
            else
            {
                // Select picks one ID from the type-filtered measures, and that ID's measure is
                // returned with it.
                bestaID = Select(m_a);
                selection_value = m_a[bestaID];
            }


            // Rules that backed the choice receive this time stamp; any other backing component
            // that implements IHandlesNewInput sets try_again, which is saved in the episode.
            bool try_again = false;
            foreach (ClarionComponent rule in rules[bestaID])
            {
                if (rule is Rule)
                {
                    ((Rule)rule).AddTimeStamp(ca_input.TimeStamp);
                }
                else if (rule is IHandlesNewInput)
                    try_again = true;
                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following component (in the ACS of agent " + Agent.TryGetName(aID) + ") was used to choose the action for the sensory information perceived at time stamp " + ca_input.TimeStamp + ":\r\n" + rule);
            }


            // prevEM is replaced under the write lock with the input, the chosen ID, its backing
            // components, the filtered measures and try_again; the next call reads ChosenActionID
            // from it.
            _pemlocker.EnterWriteLock();
            prevEM = new LocalEpisodicMemoryTuple(ca_input, bestaID, rules[bestaID], m_a, try_again);
            _pemlocker.ExitWriteLock();

            return new Tuple<Guid, double>(bestaID, selection_value);
        }

        /// <summary>
        /// Spreads each dimension-value activation over every action chunk containing that pair,
        /// dividing by the chunk's Count, sums the shares per chunk, then divides the sum by Count
        /// again. Example: a chunk with Count 2 holding pairs at 0.8 and 0.6 gets 0.4 + 0.3 = 0.7,
        /// returned as 0.35. A pair found in no chunk adds nothing.
        /// </summary>
        private List<Tuple<Guid, double>> PerformBottumUpActivation(Dictionary<DimensionValuePair, double> naDVs)
        {
            Dictionary<ActionChunk, double> naCs = new Dictionary<ActionChunk, double>();
            foreach (var t in
                    naDVs.Select(
                        dv => World.GetActionChunksContainingDV(dv.Key).Select(aix =>
                        new { Action = aix, Activation = 1.0 / aix.Count * dv.Value }
                    )).SelectMany(t => t))
            {
                if (!naCs.ContainsKey(t.Action))
                    naCs[t.Action] = t.Activation;
                else
                    naCs[t.Action] += t.Activation;
            }
            // Results are keyed by WorldID so they can merge with the direct recommendations in
            // DoChooseAction.
            List<Tuple<Guid, double>> acsRecommendations = new List<Tuple<Guid, double>>();
            foreach (var kvp in naCs)
                acsRecommendations.Add(new Tuple<Guid, double>(kvp.Key.WorldID, kvp.Value / kvp.Key.Count));
            return acsRecommendations;
        }
        /// <summary>
        /// Draws which knowledge group the top-down pass uses. Key 0 is the bottom level and
        /// returns null; keys 1, 2 and 3 return the candidate enumerator of the RER, IRL or fixed
        /// rules for ca_input.
        /// </summary>
        private IEnumerator<ActionRule> SelectType()
        {
            Dictionary<int, double> type_selection_measures = new Dictionary<int, double>(4);

            // FIXED uses each group's fixed measure. Otherwise each group's measure rises with its
            // positive matches and falls with its negative ones, smoothed by C3 and C4, scaled by
            // its beta and normalized across groups. In both modes the measure is weighted by A +
            // B times the group's MCS measure.
            if (Parameters.LEVEL_SELECTION_OPTION == ActionCenteredSubsystem.LevelSelectionOptions.FIXED)
            {
                type_selection_measures.Add(0, Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE * (this.Parameters.A + this.Parameters.B * Parameters.MCS_BL_SELECTION_MEASURE));
                type_selection_measures.Add(1, Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE * (this.Parameters.A + this.Parameters.B * Parameters.MCS_RER_SELECTION_MEASURE));
                type_selection_measures.Add(2, Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE * (this.Parameters.A + this.Parameters.B * Parameters.MCS_IRL_SELECTION_MEASURE));
                type_selection_measures.Add(3, Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE * (this.Parameters.A + this.Parameters.B * Parameters.MCS_FR_SELECTION_MEASURE));
            }
            else //Guess and Give Up
            {
                // Example: C3 of 1, C4 of 2, 3 positive and 1 negative match give beta × 4/6.
                double IdnSelectionMeasure = Parameters.VARIABLE_BL_BETA * ((Parameters.C3 + idns.PositiveMatch) / (Parameters.C4 + idns.PositiveMatch + idns.NegativeMatch));
                double RelSelectionMeasure = Parameters.VARIABLE_RER_BETA * ((Parameters.C3 + rers.PositiveMatch) / (Parameters.C4 + rers.PositiveMatch + rers.NegativeMatch));
                double iRlSelectionMeasure = Parameters.VARIABLE_IRL_BETA * ((Parameters.C3 + irls.PositiveMatch) / (Parameters.C4 + irls.PositiveMatch + irls.NegativeMatch));
                double fRlSelectionMeasure = Parameters.VARIABLE_FR_BETA * ((Parameters.C3 + frs.PositiveMatch) / (Parameters.C4 + frs.PositiveMatch + frs.NegativeMatch));

                type_selection_measures.Add(0, IdnSelectionMeasure / (IdnSelectionMeasure + RelSelectionMeasure + iRlSelectionMeasure + fRlSelectionMeasure) * (Parameters.A + Parameters.B * Parameters.MCS_BL_SELECTION_MEASURE));
                type_selection_measures.Add(1, RelSelectionMeasure / (IdnSelectionMeasure + RelSelectionMeasure + iRlSelectionMeasure + fRlSelectionMeasure) * (Parameters.A + Parameters.B * Parameters.MCS_RER_SELECTION_MEASURE));
                type_selection_measures.Add(2, iRlSelectionMeasure / (IdnSelectionMeasure + RelSelectionMeasure + iRlSelectionMeasure + fRlSelectionMeasure) * (Parameters.A + Parameters.B * Parameters.MCS_IRL_SELECTION_MEASURE));
                type_selection_measures.Add(3, fRlSelectionMeasure / (IdnSelectionMeasure + RelSelectionMeasure + iRlSelectionMeasure + fRlSelectionMeasure) * (Parameters.A + Parameters.B * Parameters.MCS_FR_SELECTION_MEASURE));
            }

            // Normalizing makes the four values sum to 1; if they sum to 0, every value is NaN, no
            // band is hit and null is returned.
            double sum = type_selection_measures[0] + type_selection_measures[1] + type_selection_measures[2] + type_selection_measures[3];
            type_selection_measures[0] = type_selection_measures[0] / sum;
            type_selection_measures[1] = type_selection_measures[1] / sum;
            type_selection_measures[2] = type_selection_measures[2] / sum;
            type_selection_measures[3] = type_selection_measures[3] / sum;

            double rand = aRand.NextDouble();
            double max_prob = 1.0;

            // Largest probability first: the first group takes the top band [1 − p, 1), the next
            // the band below it, and so on. Example: with 0.5 for RER, 0.3 for the bottom level
            // and 0.2 for fixed rules, rand 0.6 picks RER, 0.3 the bottom level and 0.1 fixed
            // rules.
            var sorted_type_selection_measures = from t in type_selection_measures orderby t.Value descending select t;

            foreach (var P_t in sorted_type_selection_measures)
            {
                max_prob -= P_t.Value;
                if (rand >= max_prob)
                {
                    switch (P_t.Key)
                    {
                        case 0:
                            // null makes DoChooseAction skip the rule pass and use the
                            // bottom-level measures.
                            return null;
                        case 1:
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to use RER rules for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                            return rers.GetCandidateEnumerator(ca_input, aID);
                        case 2:
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to use IRL rules for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                            return irls.GetCandidateEnumerator(ca_input, aID);
                        case 3:
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The ACS (in agent " + Agent.TryGetName(aID) + ") has opted to use fixed rules for the sensory information perceived at time stamp " + ca_input.TimeStamp);
                            return frs.GetCandidateEnumerator(ca_input, aID);
                    }
                }
            }
            // Reached only when no band is hit, for example when rounding leaves max_prob just
            // above rand; the caller then treats the result like a bottom-level choice.
            return null; //just so we don't get any errors
        }
        #endregion
        #endregion
    }
}
