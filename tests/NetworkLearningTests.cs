using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The bottom level of the ACS: networks made, filled and committed as the simulation's agent
    /// does it, chosen from, trained by feedback, and the rules extracted from them.
    /// </summary>
    [Collection("Global rule parameters")]
    public class NetworkLearningTests : IDisposable
    {
        private readonly Agent agent = World.NewAgent("learner");
        private readonly DimensionValuePair on = World.NewDimensionValuePair("light", "on");
        private readonly DimensionValuePair dim = World.NewDimensionValuePair("light", "dim");
        private readonly DimensionValuePair off = World.NewDimensionValuePair("light", "off");

        public void Dispose()
        {
            agent.Die();
        }

        private SimplifiedQBPNetwork NewNetwork(EligibilityChecker checker, params ExternalActionChunk[] outputs)
        {
            SimplifiedQBPNetwork net = AgentInitializer.InitializeImplicitDecisionNetwork<SimplifiedQBPNetwork>(agent, SimplifiedQBPNetwork.Factory, new object[] { checker });
            net.Input.Add(on, 0);
            net.Input.Add(dim, 0);
            net.Input.Add(off, 0);
            foreach (ExternalActionChunk o in outputs)
                net.Output.Add(o, 0);
            net.Parameters.LEARNING_RATE = 1;
            agent.Commit(net);
            return net;
        }

        /// <summary>
        /// One cognitive cycle: the light is on (and dim, when asked), and the chosen action gets
        /// the feedback the function gives it.
        /// </summary>
        private ExternalActionChunk Cycle(Func<ExternalActionChunk, double> feedback, bool dimToo = false)
        {
            SensoryInformation si = World.NewSensoryInformation(agent);
            si.Add(on, 1);
            si.Add(dim, dimToo ? 1 : 0);
            si.Add(off, 0);
            agent.Perceive(si);
            ExternalActionChunk chosen = agent.GetChosenExternalAction(si);
            if (feedback != null)
                agent.ReceiveFeedback(si, feedback(chosen));
            return chosen;
        }

        /// <summary>
        /// Runs cycles until the last choice satisfies the condition; the agent's threads learn at
        /// their own pace, so this gives up only after a minute.
        /// </summary>
        private void CycleUntil(Func<ExternalActionChunk, bool> done, Func<ExternalActionChunk, double> feedback, bool dimToo = false)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done(Cycle(feedback, dimToo)) && watch.Elapsed < TimeSpan.FromMinutes(1)) { }
        }

        private IEnumerable<RefineableActionRule> RulesFor(ExternalActionChunk action)
        {
            return agent.GetInternals(Agent.InternalContainers.ACTION_RULES).OfType<RefineableActionRule>().Where(r => r.Action == action);
        }

        [Fact]
        public void ANetworkComesToChooseTheOutputThatEarnsFeedbackAndKeepsItWhenItGrows()
        {
            ExternalActionChunk good = World.NewExternalActionChunk("good"), bad = World.NewExternalActionChunk("bad");
            SimplifiedQBPNetwork net = NewNetwork(null, good, bad);
            Func<ExternalActionChunk, double> feedback = c => c == good ? 1 : 0;
            Queue<bool> last = new Queue<bool>();
            Func<ExternalActionChunk, bool> mostlyGood = c =>
            {
                last.Enqueue(c == good);
                if (last.Count > 100)
                    last.Dequeue();
                return last.Count(g => g) >= 95;
            };
            CycleUntil(mostlyGood, feedback);
            Assert.InRange(last.Count(g => g), 95, 100);

            agent.Retract(net, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
            Assert.DoesNotContain(net, agent.GetInternals(Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS));
            net.Output.Remove(bad);
            net.Output.Add(World.NewExternalActionChunk("added"), 0);
            net.Input.Add(World.NewDimensionValuePair("light", "red"), 0);
            agent.Commit(net);
            Assert.Contains(net, agent.GetInternals(Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS));
            Assert.InRange(Enumerable.Range(0, 100).Count(i => Cycle(feedback) == good), 80, 100);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OnlyAnEligibleNetworkIsChosenFrom(bool eligible)
        {
            ExternalActionChunk talk = World.NewExternalActionChunk("talk");
            NewNetwork((input, component) => eligible, talk);

            for (int i = 0; i < 5; i++)
                Assert.Same(eligible ? talk : ExternalActionChunk.DO_NOTHING, Cycle(null));
        }

        /// <summary>
        /// With one value of the light active the extracted rule has no narrower variation, and the
        /// feedback against it deletes it; with two, it is replaced by a variation that allows one
        /// of them.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ARuleExtractedFromASuccessfulChoiceIsSpecialisedOrDeletedByFeedbackAgainstIt(bool dimToo)
        {
            // The simulation's agent changes these global parameters; this refinement needs their
            // defaults.
            RefineableActionRule.GlobalParameters.INFORMATION_GAIN_OPTION = Rule.IGOptions.PERFECT;
            RefineableActionRule.GlobalParameters.GENERALIZATION_THRESHOLD_1 = 4;
            RefineableActionRule.GlobalParameters.SPECIALIZATION_THRESHOLD_1 = 1;
            ExternalActionChunk go = World.NewExternalActionChunk("go");
            NewNetwork(null, go);
            agent.ACS.Parameters.PERFORM_RULE_EXTRACTION = true;
            agent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE = 0;

            // One success, then only failures, so that no learning still on its way extracts the
            // rule again once it is gone.
            Cycle(c => 1, dimToo);
            CycleUntil(c => RulesFor(go).Any(), c => 0, dimToo);
            RefineableActionRule extracted = Assert.Single(RulesFor(go));
            Assert.True(extracted.GeneralizedCondition.Contains(on.WorldID, true));
            Assert.True(extracted.GeneralizedCondition.Contains(off.WorldID, false));
            Assert.Equal(dimToo, extracted.GeneralizedCondition.Contains(dim.WorldID, true));

            agent.ACS.Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 1;
            CycleUntil(c => !RulesFor(go).Contains(extracted), c => 0, dimToo);
            Assert.DoesNotContain(extracted, RulesFor(go));
            if (dimToo)
                Assert.True(extracted.Covers(Assert.Single(RulesFor(go))));
            else
                Assert.Empty(RulesFor(go));
        }

        [Fact]
        public void AFailedActivationLeavesTheNetworkFreeForOtherThreads()
        {
            SimplifiedQBPNetwork net = NewNetwork(null, World.NewExternalActionChunk("go"));
            DimensionValuePair red = World.NewDimensionValuePair("light", "red");
            net.Input.Add(red, 1);
            Assert.Throws<KeyNotFoundException>(() => net.PropagateActivation());
            net.Input.Remove(red);
            Assert.True(Task.Run(() => net.PropagateActivation()).Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ASpecialisationDelegateIsOfferedANarrowerVariation()
        {
            RuleSpecializer<RefineableActionRule> takeOffered = (rule, matchAll, variation, t1, t2) => variation;
            RefineableActionRule r = AgentInitializer.InitializeActionRule(agent, RefineableActionRule.Factory, World.NewExternalActionChunk("go"), takeOffered);
            r.GeneralizedCondition.Add(on, true);
            r.GeneralizedCondition.Add(dim, true);
            r.GeneralizedCondition.Add(off, false);
            agent.Commit(r);
            RefineableActionRule specialised = r.Specialize(null);
            Assert.True(r.Covers(specialised) && !specialised.Covers(r));
        }

        /// <summary>
        /// A rule's own parameters, unlike the global ones, keep the default partial match
        /// thresholds set on them, and a rule generated from them gets them.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ARuleGetsTheDefaultPartialMatchThresholdSetOnItsOwnParameters(bool onThreshold)
        {
            RefineableActionRule.RefineableActionRuleParameters pars = new RefineableActionRule.RefineableActionRuleParameters();
            if (onThreshold)
                pars.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = 0.75;
            else
                pars.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = 0.75;
            RefineableActionRule r = RefineableActionRule.Factory.Generate(World.NewExternalActionChunk("go"), pars);
            Assert.Equal(0.75, onThreshold ? r.Parameters.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD : r.Parameters.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD);
        }
    }
}
