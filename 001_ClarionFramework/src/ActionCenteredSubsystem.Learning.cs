/*
 * Runs the learning round of the action-centered subsystem and the periodic pruning of its rule
 * stores. DoLearning looks up the stored record for the perceived input's time stamp. Holding the
 * rule and network write locks, it trains each used bottom-level network and updates the
 * statistics of each used top-level rule, collecting rules to add, delete or extract. It then
 * applies deletions before additions, updates level-selection statistics and commits extracted
 * rules. Every so many rounds it signals delWaitHandle, and DoDeletion removes non-match-all rules
 * with fewer than MIN_NEIGHBORS associated edges, lifting their children back into the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clarion.Framework.Templates;
using System.Diagnostics;
using Clarion.Framework.Core;
using Clarion.Framework.Core.Emotion;

namespace Clarion.Framework
{
    public sealed partial class ActionCenteredSubsystem : ISubscribes<ParameterChangeRequestedEventArgs>, ISubscribes<SensoryInformationPerceivedEventArgs>, ISubscribes<GoalStructureUpdatedEventArgs>, ISubscribes<WorkingMemoryUpdateRequestedEventArgs>, ISubscribes<WorkingMemoryUpdatedEventArgs>, ISubscribes<LearningRequestedEventArgs>, ISubscribes<ReasoningCompletedEventArgs>, ISubscribes<RetrieveCompletedEventArgs>, ISubscribes<TimingHoldRequestedEventArgs>, IPublishes<ParameterChangeRequestedEventArgs>, IPublishes<WorkingMemoryUpdatedEventArgs>, IPublishes<WorkingMemoryUpdateRequestedEventArgs>, IPublishes<GoalStructureUpdateRequestedEventArgs>, IPublishes<ReasoningRequestedEventArgs>, IPublishes<RetrieveRequestedEventArgs>, IPublishes<TimingHoldRequestedEventArgs>, IPublishes<ExternalActionRecommendedEventArgs>, IPublishes<PerceivedSensoryInformationModifiedEventArgs>, IPublishes<ActionPotentialUpdatedEventArgs>, IDefinesAgentMetaInfo
    {
        #region ACSMethods
        /// <summary>
        /// Works from l_input, the perception being learned from, and expects localem to hold a
        /// record under its Time_Stamp. That record supplies the input seen then, the components
        /// used and the chosen action ID. Nothing is returned: all effects land in idns, the rule
        /// stores, mas and del_count.
        /// </summary>
        private void DoLearning()
        {
            // didIDNLearning is set when any used network learns. didRuleLearning is set by the
            // first non-fixed rule, so the match-all and variation statistics are updated at most
            // once per round. Both flags steer the STOCHASTIC level-selection test further down.
            bool didIDNLearning = false;
            bool didRuleLearning = false;

            // Get the local record of the last state perceived
            this._lemlocker.EnterReadLock();
            // Only this lookup holds the read lock; lem_tuple is used freely after it is released.
            var lem_tuple = this.localem[l_input.Time_Stamp];
            this._lemlocker.ExitReadLock();

            // declare lists for sending the various notifications
            List<RefineableActionRule> extracted_rer_rules = new List<RefineableActionRule>();
            // Changes to the stores are only collected during the loop and applied after it,
            // deletions first, so rers and irls stay unchanged while the loop still checks
            // membership with Contains.
            List<RefineableActionRule> add_rers = new List<RefineableActionRule>();
            List<RefineableActionRule> del_rers = new List<RefineableActionRule>();

            List<IRLRule> add_irls = new List<IRLRule>();
            List<IRLRule> del_irls = new List<IRLRule>();

            // Gets one value per used network, refineable rule or IRL rule: a network's output for
            // the chosen action, or a rule's support or utility. Fixed rules add nothing here.
            List<double> outputs_retrieved = new List<double>();

            // Starts as the perceived feedback but may be replaced inside the loop by a network's
            // output. Whatever value it holds at each point is the one the later statistics
            // updates in this round use.
            double feedback = l_input.Feedback;

            // Always take the rule lock before the network lock. Both stay held until the end of
            // the extraction step, so rule stores and networks change together within one round.
            // The finally below releases them even when the round fails.
            this._rlocker.EnterWriteLock();
            this._idnlocker.EnterWriteLock();
            try
            {

            // ComponentsUsed may mix bottom-level networks and top-level rules. Each kind records
            // what it contributed to outputs_retrieved, which the COMBINED level selection needs.
            // A network retracted since the choice, or not yet committed again, learns nothing.
            foreach (ClarionComponent c in lem_tuple.ComponentsUsed)
            {
                // The activation is recomputed on the stored input, so Output reflects the
                // perception being learned from rather than whatever the network last processed.
                if (c is ImplicitComponent && idns.Contains(c as ImplicitComponent) && c.IsReadOnly)
                {
                    didIDNLearning = true;

                    (c as ImplicitComponent).Input = lem_tuple.RelatedSI;
                    (c as ImplicitComponent).PropagateActivation();

                    // Output is indexed by the chosen action ID, so the network must have an
                    // output for that action.
                    outputs_retrieved.Add((c as ImplicitComponent).Output[lem_tuple.ChosenActionID]);

                    // Networks that are not reinforcement-trainable still add their output above,
                    // but they are not trained, checked for extraction or given match statistics.
                    if (c is IReinforcementTrainable)
                    {
                        (c as IReinforcementTrainable).ChosenOutput = lem_tuple.ChosenActionID;

                        // NaN means the perception carried no feedback; the network's own output
                        // for the chosen action then serves as feedback. For example, an output of
                        // 0.7 becomes the feedback the network is trained on, and that 0.7 also
                        // feeds every later statistics update this round.
                        feedback = Double.IsNaN(l_input.Feedback) ? (c as ImplicitComponent).Output[lem_tuple.ChosenActionID] : l_input.Feedback;

                        (c as IReinforcementTrainable).Feedback = feedback;

                        if (c is IHandlesNewInput)
                            (c as IHandlesNewInput).NewInput = l_input.NewSI;
                        // Extraction is checked before Learn, so the check sees the network's
                        // state before this round's update. The extracted rule is built from the
                        // stored input and held until after level selection.
                        if (Parameters.PERFORM_RULE_EXTRACTION && c is IExtractsRules && (c as IExtractsRules).CheckExtraction())
                        {
                            extracted_rer_rules.Add(this.ExtractRule(l_input.Time_Stamp, (c as ImplicitComponent).Input, (c as ImplicitComponent).EligibilityCheckerDelegate));
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following component (in the bottom level of the ACS for agent " + Agent.TryGetName(this.aID) + ") extracted a rule:\r\n" + c + "\r\nIf the new, extracted, rule is ultimately added to the rule store, it will be reported subsequently");
                        }

                        // Learn is reached through ITrainable; inside this branch the component is
                        // already known to be reinforcement-trainable.
                        if (Parameters.PERFORM_BL_LEARNING)
                        {
                            (c as ITrainable).Learn();
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following component (in the bottom level of the ACS for agent " + Agent.TryGetName(this.aID) + ") performed a round of learning based on the sensory information perceived at time stamp " + l_input.Time_Stamp + ":\r\n" + c);
                        }
                        // Per-network match statistics for the chosen action, with weight 1.0.
                        if (c is ITracksMatchStatistics)
                        {
                            (c as ITracksMatchStatistics).UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);
                        }
                    }
                }
                else if (c is ActionRule)
                {
                    // Only the first non-fixed rule in ComponentsUsed triggers these shared
                    // updates. If two refineable rules were used, the match-all rule and both
                    // variation sets are still updated just once.
                    if (!didRuleLearning && !(c is FixedRule))
                    {
                        // mas holds one match-all rule per action chunk ID, so it must already
                        // contain the chosen action's ID.
                        this.mas[lem_tuple.ChosenActionID].UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);
                        this.rers.Variations.UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);
                        this.irls.Variations.UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);

                        didRuleLearning = true;
                    }

                    // Only rules still in rers count; a rule removed from the store since the
                    // choice is skipped entirely.
                    if (c is RefineableActionRule && this.rers.Contains((c as RefineableActionRule)))
                    {
                        // The rule's own SELECTION_TYPE decides which value joins
                        // outputs_retrieved: its support for the stored input, or its utility.
                        if ((c as RefineableActionRule).Parameters.SELECTION_TYPE == ActionRule.SelectionTypes.SUPPORT)
                            outputs_retrieved.Add((c as RefineableActionRule).CalculateSupport(lem_tuple.RelatedSI));
                        else
                            outputs_retrieved.Add((c as RefineableActionRule).CalculateUtility(0.35, 1));

                        (c as RefineableActionRule).UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);
                        // Generalize is tried first, and a distinct result is added beside the
                        // original, which stays. Only when it yields null or a rule equal to the
                        // original is Specialize tried. A distinct specialized rule replaces the
                        // original, a null result deletes the original with no replacement, and a
                        // result equal to the original leaves the store unchanged. Both steps are
                        // judged against the match-all rule for the chosen action.
                        if (Parameters.PERFORM_RER_REFINEMENT && (c as RefineableActionRule).HasVariations)
                        {
                            RefineableActionRule new_rer;

                            new_rer = (c as RefineableActionRule).Generalize(this.mas[lem_tuple.ChosenActionID]);
                            if (new_rer != null && !new_rer.Equals((c as RefineableActionRule)))
                            {
                                add_rers.Add(new_rer);
                                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(this.aID) + ") was generalized based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + c + "\r\nIf the new, generalized, rule is ultimately added to the rule store, it will be reported subsequently");
                            }
                            else
                            {
                                new_rer = (c as RefineableActionRule).Specialize(this.mas[lem_tuple.ChosenActionID]);
                                if (new_rer != null && !new_rer.Equals((c as RefineableActionRule)))
                                {
                                    add_rers.Add(new_rer);
                                    del_rers.Add((c as RefineableActionRule));
                                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(this.aID) + ") was specialized based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + c + "\r\nThis rule will be deleted and if the new, specialized, rule is ultimately added to the rule store, it will be reported subsequently");
                                }
                                else
                                {
                                    if (new_rer == null)
                                    {
                                        del_rers.Add((c as RefineableActionRule));
                                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(this.aID) + ") was specialized based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ", however no new specialized rule was generated:\r\n" + c + "\r\nThis rule will be deleted subsequently");
                                    }
                                }
                            }
                        }
                    }
                    else if (c is IRLRule && this.irls.Contains((c as IRLRule)))
                    {
                        // IRL rules follow the same value choice, statistics update and
                        // generalize-then-specialize tree as the refineable rules above, using
                        // their own add and delete lists.
                        if ((c as IRLRule).Parameters.SELECTION_TYPE == ActionRule.SelectionTypes.SUPPORT)
                            outputs_retrieved.Add((c as IRLRule).CalculateSupport(lem_tuple.RelatedSI));
                        else
                            outputs_retrieved.Add((c as IRLRule).CalculateUtility(0.35, 1));

                        (c as IRLRule).UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);

                        if (Parameters.PERFORM_IRL_REFINEMENT && (c as IRLRule).HasVariations)
                        {
                            IRLRule new_irl;

                            new_irl = (c as IRLRule).Generalize(this.mas[lem_tuple.ChosenActionID]);
                            if (new_irl != null && !new_irl.Equals((c as IRLRule)))
                            {
                                add_irls.Add(new_irl);
                                Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(this.aID) + ") was generalized based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + c + "\r\nIf the new, generalized, rule is ultimately added to the rule store, it will be reported subsequently");
                            }
                            else
                            {
                                new_irl = (c as IRLRule).Specialize(this.mas[lem_tuple.ChosenActionID]);
                                if (new_irl != null && !new_irl.Equals((c as IRLRule)))
                                {
                                    add_irls.Add(new_irl);
                                    del_irls.Add((c as IRLRule));
                                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(this.aID) + ") was specialized based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + c + "\r\nThis rule will be deleted and if the new, specialized, rule is ultimately added to the rule store, it will be reported subsequently");
                                }
                                else
                                {
                                    if (new_irl == null)
                                    {
                                        del_irls.Add((c as IRLRule));
                                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following rule (in the top level of the ACS for agent " + Agent.TryGetName(this.aID) + ") was specialized based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ", however no new specialized rule was generated:\r\n" + c + "\r\nThis rule will be deleted subsequently");
                                    }
                                }
                            }
                        }
                    }
                    else if (c is FixedRule)
                    {
                        (c as FixedRule).UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, 1.0);
                    }
                }
            }

            // Deletions run before additions. A rule is unsubscribed only when Remove reports it
            // was in the store, so a rule queued twice is unsubscribed at most once.
            foreach (RefineableActionRule del_r in del_rers)
            {
                if (this.rers.Remove(del_r))
                {
                    World.GetAgent(this.aID).RemovePublisherSubscriber(del_r);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was deleted from the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + del_r);
                }
            }

            foreach (RefineableActionRule add_r in add_rers)
            {
                // Add may not leave the rule in the store, and InRuleStore tells whether it did.
                // Only then is the rule time-stamped and subscribed, and the rules it lists as
                // Children lose their subscriptions, so among them only the new rule stays
                // subscribed.
                this.rers.Add(add_r);
                if (add_r.InRuleStore)
                {
                    // The new rule's eligibility time starts at the perception it was learned
                    // from.
                    add_r.LastEligibleTimeStamp = lem_tuple.RelatedSI.TimeStamp;

                    World.GetAgent(this.aID).InitializePublisherSubscriber(add_r);

                    foreach (Rule c in add_r.Children)
                    {
                        World.GetAgent(this.aID).RemovePublisherSubscriber(c);
                    }

                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + add_r);
                }
            }

            HashSet<RefineableActionRule> new_variations;

            // Collects the children of every deleted rule, each once even if several deleted rules
            // list it. Each is then taken out of rers.Children and added back as a top-level rule,
            // so children are not lost along with their parent.
            new_variations = new HashSet<RefineableActionRule>();
            foreach (RefineableActionRule del_r in del_rers)
            {
                foreach (Rule c in del_r.Children)
                {
                    RefineableActionRule new_variation;

                    new_variation = (c as RefineableActionRule);

                    if (!new_variations.Contains(new_variation))
                        new_variations.Add(new_variation);
                }
            }

            foreach (RefineableActionRule nvr in new_variations)
            {
                this.rers.Children.Remove(nvr);
                this.rers.Add(nvr);

                // Re-subscribes a promoted child only if the re-add left it in the store; unlike
                // added rules, its own children keep their subscriptions.
                if (nvr.InRuleStore)
                {
                    nvr.LastEligibleTimeStamp = lem_tuple.RelatedSI.TimeStamp;

                    World.GetAgent(this.aID).InitializePublisherSubscriber(nvr);

                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + nvr);
                }
            }

            // IRL deletions, additions and promoted children follow the same order and rules as
            // the refineable ones above.
            foreach (IRLRule del_r in del_irls)
            {
                if (this.irls.Remove(del_r))
                {
                    World.GetAgent(this.aID).RemovePublisherSubscriber(del_r);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was deleted from the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + del_r);
                }
            }

            foreach (IRLRule add_r in add_irls)
            {
                this.irls.Add(add_r);
                if (add_r.InRuleStore)
                {
                    add_r.LastEligibleTimeStamp = lem_tuple.RelatedSI.TimeStamp;

                    World.GetAgent(this.aID).InitializePublisherSubscriber(add_r);

                    foreach (Rule c in add_r.Children)
                    {
                        World.GetAgent(this.aID).RemovePublisherSubscriber(c);
                    }

                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + add_r);
                }
            }

            HashSet<IRLRule> new_irl_variations;

            new_irl_variations = new HashSet<IRLRule>();
            foreach (IRLRule del_r in del_irls)
            {
                foreach (Rule c in del_r.Children)
                {
                    IRLRule new_variation;

                    new_variation = (c as IRLRule);

                    if (!new_irl_variations.Contains(new_variation))
                        new_irl_variations.Add(new_variation);
                }
            }

            foreach (IRLRule nvr in new_irl_variations)
            {
                this.irls.Children.Remove(nvr);
                this.irls.Add(nvr);

                if (nvr.InRuleStore)
                {
                    nvr.LastEligibleTimeStamp = lem_tuple.RelatedSI.TimeStamp;

                    World.GetAgent(this.aID).InitializePublisherSubscriber(nvr);

                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + nvr);
                }
            }

            // Under STOCHASTIC selection, the network level's statistics change only in rounds
            // where a network learned and no non-fixed rule did. STOCHASTIC rounds that fail this
            // test fall through to the final else, together with every method other than COMBINED.
            if ((Parameters.LEVEL_SELECTION_METHOD == LevelSelectionMethods.STOCHASTIC) && (didIDNLearning != false) && (didRuleLearning == false))
            {
                // Only the network level is updated in this branch, with the positive match
                // threshold and weight 1.0.
                idns.UpdateMatchStatistics(
                    feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID,
                    Parameters.POSITIVE_MATCH_THRESHOLD, 1.0);
            }
            else if (Parameters.LEVEL_SELECTION_METHOD == LevelSelectionMethods.COMBINED)
            {
                #region FORMAL LEVEL SELECTION "COLLECTIVE" METHOD

                // identify the max of the Boltzmann probabilities
                //then add this value to the positive match of every idn and the positive match of every rule

                double max_prob = GetBoltzmannProbability(outputs_retrieved.Max(), outputs_retrieved);

                // max_prob is the Boltzmann probability of the largest value in outputs_retrieved,
                // taken among all of them, and each level's positive match is raised by it. Max
                // throws on an empty list, which happens when no network or non-fixed rule
                // contributed; the finally still releases both locks.
                idns.UpdateMatchStatistics(
                    l_input.Time_Stamp, lem_tuple.RelatedSI, lem_tuple.ChosenActionID,
                    Parameters.POSITIVE_MATCH_THRESHOLD, idns.PositiveMatch + max_prob);

                rers.UpdateMatchStatistics(
                    l_input.Time_Stamp, lem_tuple.RelatedSI, lem_tuple.ChosenActionID,
                    Parameters.POSITIVE_MATCH_THRESHOLD, rers.PositiveMatch + max_prob);

                irls.UpdateMatchStatistics(
                    l_input.Time_Stamp, lem_tuple.RelatedSI, lem_tuple.ChosenActionID,
                    Parameters.POSITIVE_MATCH_THRESHOLD, irls.PositiveMatch + max_prob);

                // Fixed rules add nothing to outputs_retrieved but still get the same raise as the
                // other levels.
                frs.UpdateMatchStatistics(
                    l_input.Time_Stamp, lem_tuple.RelatedSI, lem_tuple.ChosenActionID,
                    Parameters.POSITIVE_MATCH_THRESHOLD, frs.PositiveMatch + max_prob);

                #endregion
            }
            else
            {
                // Every remaining case updates the three rule stores with weight 1; the network
                // level's statistics are not touched here.
                rers.UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, Parameters.POSITIVE_MATCH_THRESHOLD, 1);
                irls.UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, Parameters.POSITIVE_MATCH_THRESHOLD, 1);
                frs.UpdateMatchStatistics(feedback, lem_tuple.RelatedSI, lem_tuple.ChosenActionID, Parameters.POSITIVE_MATCH_THRESHOLD, 1);

                // Top-down learning needs both flags. Each qualifying network is trained on the
                // stored input with the chosen action and the current feedback, even if it was not
                // among the components used.
                if (Parameters.PERFORM_TOP_DOWN_LEARNING && Parameters.PERFORM_BL_LEARNING)
                {
                    // Match-all networks and networks still being committed are skipped, and a
                    // network is trained only if it was eligible for the stored input. Every
                    // network here is treated as reinforcement-trainable.
                    foreach (ImplicitComponent idn in this.idns.Where<ImplicitComponent>(idn => idn.IsMatchAll != true && idn.IsReadOnly))
                    {
                        // Eligibility is judged against the stored input, not against the newest
                        // perception.
                        if (idn.IsEligible(lem_tuple.RelatedSI))
                        {
                            idn.Input = lem_tuple.RelatedSI;
                            idn.PropagateActivation();

                            (idn as IReinforcementTrainable).ChosenOutput = lem_tuple.ChosenActionID;
                            (idn as IReinforcementTrainable).Feedback = feedback;

                            if (idn is IHandlesNewInput)
                                (idn as IHandlesNewInput).NewInput = l_input.NewSI;
                            (idn as ITrainable).Learn();
                            Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The following component (in the bottom level of the ACS for agent " + Agent.TryGetName(this.aID) + ") performed a round of top-down learning based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + idn);
                        }
                    }
                }
            }

            // Extracted rules are committed last, after level selection, so this round's
            // statistics updates above do not include them.
            foreach (RefineableActionRule add_r in extracted_rer_rules)
            {
                this.rers.Add(add_r);
                if (add_r.InRuleStore)
                {
                    // Refinement looks up mas by action ID, so every action with a rule in the
                    // store needs a match-all rule there. The first extracted rule for an action
                    // generates one here.
                    if (!this.mas.ContainsKey(add_r.ActionChunkID))
                    {
                        RefineableActionRule new_ma;

                        if (this.extractParameters != null)
                        {
                            // extractParameters is copied, in its enumeration order, into a fresh
                            // array that is passed to the factory along with the action.
                            object[] temp_params = new object[this.extractParameters.Count()];
                            int i = 0;

                            // populate new params array
                            foreach (object o in this.extractParameters)
                            {
                                temp_params[i] = o;
                                i++;
                            }

                            new_ma = (RefineableActionRule)this.extractFactory.Generate(add_r.Action, temp_params);
                        }
                        else
                        {
                            new_ma = (RefineableActionRule)this.extractFactory.Generate(add_r.Action);
                        }

                        // Marked as match-all before it is stored in mas under its own action
                        // chunk ID.
                        new_ma.IsMatchAll = true;

                        this.mas.Add(new_ma.ActionChunkID, new_ma);
                    }

                    // Time-stamping, subscription and unsubscribing children follow the same steps
                    // as for refined rules.
                    add_r.LastEligibleTimeStamp = lem_tuple.RelatedSI.TimeStamp;

                    World.GetAgent(this.aID).InitializePublisherSubscriber(add_r);

                    foreach (Rule c in add_r.Children)
                    {
                        World.GetAgent(this.aID).RemovePublisherSubscriber(c);
                    }

                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in he ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store based on sensory information at time: " + lem_tuple.RelatedSI.TimeStamp + ":\r\n" + add_r);
                }
            }
            }
            finally
            {
            // Both locks are released once all store changes are done; the deletion counter below
            // runs outside them.
            this._rlocker.ExitWriteLock();
            this._idnlocker.ExitWriteLock();
            }

            // Signals once every DELETION_FREQUENCY + 1 rounds. With a frequency of 3 and a count
            // starting at 0, rounds one to three raise it to 1, 2 and 3. Round four resets it to 0
            // and signals, provided deletion by density is enabled.
            if (this.del_count < Parameters.DELETION_FREQUENCY)
            {
                this.del_count++;
            }
            else
            {
                this.del_count = 0;
                if (Parameters.PERFORM_DELETION_BY_DENSITY)
                    this.delWaitHandle.Set();
            }
        }

        /// <summary>
        /// Takes only the rule write lock, since it changes rule stores alone. If the agent cannot
        /// be found, nothing is deleted. The agent's last perception time is used both in the log
        /// and as the eligibility time of promoted children.
        /// </summary>
        private void DoDeletion()
        {
            this._rlocker.EnterWriteLock();
            Agent a = World.GetAgent(aID);

            if (a != null)
            {
                long timestamp = a.LastPerceptionAt;

                // ToList snapshots the candidates before the store changes. For example, with
                // MIN_NEIGHBORS at 3, a rule with 2 associated edges is removed and one with 3
                // stays. Match-all rules are never candidates.
                List<RefineableActionRule> del_rers = this.rers.Where<RefineableActionRule>(r => r.AssociatedEdges < Parameters.MIN_NEIGHBORS && r.IsMatchAll != true).ToList();
                if (del_rers.Count > 0)
                {
                    foreach (RefineableActionRule r in del_rers)
                    {
                        if (this.rers.Remove(r))
                        {
                            World.GetAgent(this.aID).RemovePublisherSubscriber(r);
                            Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was deleted from the rule store at time: " + timestamp + ":\r\n" + r);
                        }

                        // Children are promoted even when Remove returned false. Each child is
                        // moved from rers.Children to the top level and subscribed only if the add
                        // left it in the store.
                        foreach (RefineableActionRule rc in r.Children)
                        {
                            this.rers.Children.Remove(rc);
                            this.rers.Add(rc);

                            if (rc.InRuleStore)
                            {
                                rc.LastEligibleTimeStamp = timestamp;

                                World.GetAgent(this.aID).InitializePublisherSubscriber(rc);

                                Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store at time: " + timestamp + ":\r\n" + rc);
                            }
                        }
                    }
                }

                // IRL rules, and then fixed rules, go through the same filter, removal and child
                // promotion.
                List<IRLRule> del_irls = this.irls.Where<IRLRule>(i => i.AssociatedEdges < Parameters.MIN_NEIGHBORS && i.IsMatchAll != true).ToList();
                if (del_irls.Count > 0)
                {
                    foreach (IRLRule r in del_irls)
                    {
                        if (this.irls.Remove(r))
                        {
                            World.GetAgent(this.aID).RemovePublisherSubscriber(r);
                            Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was deleted from the rule store at time: " + timestamp + ":\r\n" + r);
                        }

                        foreach (IRLRule rc in r.Children)
                        {
                            this.irls.Children.Remove(rc);
                            this.irls.Add(rc);

                            if (rc.InRuleStore)
                            {
                                rc.LastEligibleTimeStamp = timestamp;

                                World.GetAgent(this.aID).InitializePublisherSubscriber(rc);

                                Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store at time: " + timestamp + ":\r\n" + rc);
                            }
                        }
                    }
                }

                List<FixedRule> del_frs = this.frs.Where<FixedRule>(f => f.AssociatedEdges < Parameters.MIN_NEIGHBORS && f.IsMatchAll != true).ToList();
                if (del_frs.Count > 0)
                {
                    foreach (FixedRule r in del_frs)
                    {
                        if (this.frs.Remove(r))
                        {
                            World.GetAgent(this.aID).RemovePublisherSubscriber(r);
                            Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was deleted from the rule store at time: " + timestamp + ":\r\n" + r);
                        }

                        foreach (FixedRule rc in r.Children)
                        {
                            this.frs.Children.Remove(rc);
                            this.frs.Add(rc);

                            if (rc.InRuleStore)
                            {
                                rc.LastEligibleTimeStamp = timestamp;

                                World.GetAgent(this.aID).InitializePublisherSubscriber(rc);

                                Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following rule (in the ACS of agent " + Agent.TryGetName(this.aID) + ") was added to the rule store at time: " + timestamp + ":\r\n" + rc);
                            }
                        }
                    }
                }
            }

            // The lock is released only after all three stores have been pruned.
            this._rlocker.ExitWriteLock();
        }
        #endregion
    }
}
