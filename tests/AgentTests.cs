/*
 * Builds agents through World and AgentInitializer, commits fixed rules, a network or parameter
 * changes to them, and checks which external action each agent chooses for a perception. Every
 * test makes its own agent and kills it in a finally block, so a failing assertion still ends that
 * agent. Choose runs one round of perceive, choose and feedback, with one pair at the maximum
 * activation and the other at the minimum, and returns the chunk chosen. The tests that go
 * straight to the ACS's event handlers use Component as the outside sender and subscriber. The
 * class shares an xUnit collection with the other classes that touch global parameters, so xUnit
 * never runs their tests in parallel.
 */
using System;
using System.Collections.Generic;
using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The framework through World, AgentInitializer and Agent: an agent choosing by fixed rules.
    /// </summary>
    [Collection("Global rule parameters")]
    public class AgentTests
    {
        /// <summary>
        /// Gives the fixed-rule level a selection measure of 1 and the other three levels 0, so the
        /// fixed-rule level is the only one with a nonzero measure.
        /// </summary>
        private static Agent NewFixedRuleAgent()
        {
            Agent agent = World.NewAgent("fixed");
            agent.ACS.Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE = 1;
            agent.ACS.Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE = 0;
            return agent;
        }

        /// <summary>
        /// The order matters: input is perceived before the action for that same input is asked
        /// for, and feedback comes after the choice. For example, Choose(agent, wall, food)
        /// perceives wall at MAX_ACTIVATION and food at MIN_ACTIVATION.
        /// </summary>
        private static ExternalActionChunk Choose(Agent agent, DimensionValuePair on, DimensionValuePair off)
        {
            SensoryInformation si = World.NewSensoryInformation(agent);
            si.Add(on, agent.Parameters.MAX_ACTIVATION);
            si.Add(off, agent.Parameters.MIN_ACTIVATION);
            agent.Perceive(si);
            ExternalActionChunk chosen = agent.GetChosenExternalAction(si);
            // A reward of 1 for the same input ends the round before the next call perceives new
            // input.
            agent.ReceiveFeedback(si, 1);
            return chosen;
        }

        [Fact]
        public void AnAgentChoosesTheActionOfTheRuleThatSupportsItsInput()
        {
            Agent agent = NewFixedRuleAgent();
            DimensionValuePair wall = World.NewDimensionValuePair("Visual", "wall");
            DimensionValuePair food = World.NewDimensionValuePair("Visual", "food");
            DimensionValuePair none = World.NewDimensionValuePair("Visual", "none");
            ExternalActionChunk turn = World.NewExternalActionChunk("turn");
            ExternalActionChunk eat = World.NewExternalActionChunk("eat");
            // The support is 1 only when the input holds wall at the maximum activation, and 0
            // otherwise, so turnRule backs only inputs where wall is on.
            FixedRule turnRule = AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, turn,
                new SupportCalculator((input, rule) => input.Contains(wall, agent.Parameters.MAX_ACTIVATION) ? 1 : 0));
            FixedRule eatRule = AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, eat,
                new SupportCalculator((input, rule) => input.Contains(food, agent.Parameters.MAX_ACTIVATION) ? 1 : 0));
            agent.Commit(turnRule);
            agent.Commit(eatRule);
            try
            {
                // Wall on gives turnRule a support of 1 and eatRule 0, so turn is chosen. The next
                // call swaps them, and in the third neither rule supports "none" on with wall off,
                // so the agent does nothing.
                Assert.Same(turn, Choose(agent, wall, food));
                Assert.Same(eat, Choose(agent, food, wall));
                Assert.Same(ExternalActionChunk.DO_NOTHING, Choose(agent, none, wall));
                // The rules are compared as sets, so their order in the container does not matter.
                Assert.Equal(new HashSet<ICommitable> { turnRule, eatRule }, new HashSet<ICommitable>(agent.GetInternals(Agent.InternalContainers.ACTION_RULES)));

                // Retraction takes the rule out of the ACTION_RULES container, but the agent still
                // knows the rule: Remove on the next lines returns true.
                agent.Retract(eatRule, Agent.InternalContainers.ACTION_RULES);
                Assert.DoesNotContain(eatRule, agent.GetInternals(Agent.InternalContainers.ACTION_RULES));
                // With eatRule retracted, food on has no supporting rule left, so the choice falls
                // back to DO_NOTHING.
                Assert.Same(ExternalActionChunk.DO_NOTHING, Choose(agent, food, wall));
                Assert.True(agent.Remove(eatRule));
                // Once removed, the rule cannot be committed to the agent again.
                Assert.Throws<ArgumentException>(() => agent.Commit(eatRule));
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void PerceptionsFeedbackAndInternalsNotOfTheAgentAreRefused()
        {
            Agent agent = NewFixedRuleAgent();
            Agent other = World.NewAgent("other");
            try
            {
                Assert.Throws<ArgumentException>(() => agent.Perceive(World.NewSensoryInformation(other)));
                // The input belongs to this agent but was never perceived, so feedback for it is
                // refused as well.
                Assert.Throws<ArgumentException>(() => agent.ReceiveFeedback(World.NewSensoryInformation(agent), 1));
                FixedRule othersRule = AgentInitializer.InitializeActionRule(other, FixedRule.Factory, World.NewExternalActionChunk("go"));
                Assert.Throws<ArgumentException>(() => agent.Commit(othersRule));
            }
            finally
            {
                agent.Die();
                other.Die();
            }
        }

        // The ACS: its choices, its parameters, and the components that publish to it or subscribe
        // to it.

        private static readonly DimensionValuePair light = World.NewDimensionValuePair("Visual", "light");
        /// <summary>
        /// Shared input pairs for the ACS tests. The rules there return a constant support, so
        /// these pairs only fill the perception.
        /// </summary>
        private static readonly DimensionValuePair dark = World.NewDimensionValuePair("Visual", "dark");

        /// <summary>
        /// A component outside the agent that publishes working memory updates and learning
        /// requests to the ACS and subscribes to its working memory updates.
        /// </summary>
        private class Component : IPublishes<WorkingMemoryUpdatedEventArgs>, IPublishes<LearningRequestedEventArgs>, IPublishes, ISubscribes<WorkingMemoryUpdatedEventArgs>, ISubscribes
        {
            /// <summary>
            /// Collects every timing specification the ACS sends. All the other handlers ignore
            /// their events, and each getter returns a new delegate.
            /// </summary>
            public readonly List<PublicationTimingsSpecifiedEventArgs.TimingSpecificationTuple> Timings = new List<PublicationTimingsSpecifiedEventArgs.TimingSpecificationTuple>();
            public EventHandler<SubscribeRequestedEventArgs> SubscribeRequestedEventHandler { get { return (s, e) => { }; } }
            public EventHandler<UnsubscribeRequestedEventArgs> UnsubscribeRequestedEventHandler { get { return (s, e) => { }; } }
            public EventHandler<WorkingMemoryUpdatedEventArgs> OnEventHandler { get { return (s, e) => { }; } }
            public EventHandler<PublicationTimingsSpecifiedEventArgs> PublicationTimingsSpecifiedEventHandler { get { return (s, e) => Timings.AddRange(e.Specifications); } }
            public EventHandler<PublisherAvailableEventArgs> PublisherAvailableEventHandler { get { return (s, e) => { }; } }
            public EventHandler<PublisherRemovedEventArgs> PublisherRemovedEventHandler { get { return (s, e) => { }; } }
        }

        [Fact]
        public void AWorkingMemoryUpdateWithNoInputOnHoldIsAnsweredAtOnce()
        {
            Agent agent = NewFixedRuleAgent();
            try
            {
                // The ACS's handler is reached through its subscriber interface and called with
                // time stamp 1 and null arguments. It runs on a task so that a handler that never
                // returns fails the 10-second wait instead of blocking the assertion.
                EventHandler<WorkingMemoryUpdatedEventArgs> updated = ((ISubscribes<WorkingMemoryUpdatedEventArgs>)agent.ACS).OnEventHandler;
                Assert.True(System.Threading.Tasks.Task.Run(() => updated(new Component(), new WorkingMemoryUpdatedEventArgs(1, null, null))).Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void AComponentSubscribingToWorkingMemoryUpdatesIsGivenTheirTimings()
        {
            Agent agent = NewFixedRuleAgent();
            Component component = new Component();
            try
            {
                ((IPublishes)agent.ACS).SubscribeRequestedEventHandler(component, new SubscribeRequestedEventArgs(typeof(WorkingMemoryUpdatedEventArgs)));
                // Assert.Single requires exactly one timing, and that timing must be for working
                // memory updates.
                Assert.Equal(typeof(WorkingMemoryUpdatedEventArgs), Assert.Single(component.Timings).EventType);
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void AChosenActionSetsAVariableParameterOfTheACSToItsSelectionValue()
        {
            Agent agent = NewFixedRuleAgent();
            ExternalActionChunk act = World.NewExternalActionChunk("act");
            // An ACS pair that carries a ParameterTuple for DISCOUNT with a null value marks the
            // action as one that sets that parameter.
            act.Add(World.NewDimensionValuePair(agent.ACS, new ParameterTuple("DISCOUNT", null)));
            // Every input gets a support of 0.5 here, and the test expects DISCOUNT to hold that
            // 0.5 after the choice.
            agent.Commit(AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, act, new SupportCalculator((input, rule) => 0.5)));
            try
            {
                Assert.Same(act, Choose(agent, light, dark));
                Assert.Equal(0.5, agent.ACS.Parameters.DISCOUNT);
            }
            finally
            {
                agent.Die();
            }
        }

        /// <summary>
        /// The network recommends one of the action's two pairs, and the action takes its share.
        /// </summary>
        [Fact]
        public void AnActionRecommendedThroughOneOfItsPairsGetsAShareOfThatPairsActivation()
        {
            // This agent keeps its default selection measures, since the action must come through
            // the network and not through fixed rules.
            Agent agent = World.NewAgent("bottom");
            DimensionValuePair part = World.NewDimensionValuePair("Motor", "part");
            ExternalActionChunk act = World.NewExternalActionChunk("whole");
            act.Add(part);
            act.Add(World.NewDimensionValuePair(agent.ACS, new ParameterTuple("DISCOUNT", null)));
            SimplifiedQBPNetwork net = AgentInitializer.InitializeImplicitDecisionNetwork<SimplifiedQBPNetwork>(agent, SimplifiedQBPNetwork.Factory);
            // Both inputs and the single output start at activation 0. The network is untrained,
            // so the test checks a range rather than an exact value.
            net.Input.Add(light, 0);
            net.Input.Add(dark, 0);
            net.Output.Add(part, 0);
            agent.Commit(net);
            try
            {
                Assert.Same(act, Choose(agent, light, dark));
                Assert.InRange(agent.ACS.Parameters.DISCOUNT, 0.01, 0.25);
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void WhenNoKindOfActionIsDrawnTheAgentDoesNothing()
        {
            Agent agent = NewFixedRuleAgent();
            // With the probability of an external action at 0, the only committed rule, which
            // itself recommends DO_NOTHING with support 1, is expected to lead to doing nothing.
            agent.ACS.Parameters.EXTERNAL_ACTION_PROBABILITY = 0;
            agent.Commit(AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, ExternalActionChunk.DO_NOTHING, new SupportCalculator((input, rule) => 1)));
            try
            {
                Assert.Same(ExternalActionChunk.DO_NOTHING, Choose(agent, light, dark));
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void LearningSwitchedOffAndOnAgainTakesFeedback()
        {
            Agent agent = NewFixedRuleAgent();
            ExternalActionChunk act = World.NewExternalActionChunk("act");
            agent.Commit(AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, act, new SupportCalculator((input, rule) => 1)));
            // Learning is switched off and then on again before the round. Choose then gives
            // feedback, which has to be taken without an exception.
            agent.ACS.Parameters.PERFORM_LEARNING = false;
            agent.ACS.Parameters.PERFORM_LEARNING = true;
            try
            {
                Assert.Same(act, Choose(agent, light, dark));
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void ANewAgentTakesDeletionByDensityFromTheGlobalParameters()
        {
            // The global flag must be set before NewAgent, and it is reset in a finally block even
            // if NewAgent throws, so agents made by other tests do not inherit it.
            ActionCenteredSubsystem.GlobalParameters.PERFORM_DELETION_BY_DENSITY = true;
            Agent agent;
            try
            {
                agent = World.NewAgent("deleting");
            }
            finally
            {
                ActionCenteredSubsystem.GlobalParameters.PERFORM_DELETION_BY_DENSITY = false;
            }
            try
            {
                // The new agent's own parameters keep the value after the global one has been
                // switched back.
                Assert.True(agent.ACS.Parameters.PERFORM_DELETION_BY_DENSITY);
            }
            finally
            {
                agent.Die();
            }
        }

        [Fact]
        public void TwoLearningRequestsWithEpisodicMemoryForOneTimeAreAccepted()
        {
            Agent agent = NewFixedRuleAgent();
            SensoryInformation si = World.NewSensoryInformation(agent);
            EventHandler<LearningRequestedEventArgs> learn = ((ISubscribes<LearningRequestedEventArgs>)agent.ACS).OnEventHandler;
            try
            {
                // The two requests are identical and share one time stamp. The test passes if
                // neither call throws.
                for (int i = 0; i < 2; i++)
                    learn(new Component(), new LearningRequestedEventArgs(si.TimeStamp, agent.ACS, new LearningTuple(si.TimeStamp, 1),
                        new LocalEpisodicMemoryTuple(si, ExternalActionChunk.DO_NOTHING.WorldID, new ClarionComponent[0], new Dictionary<Guid, double>(), false)));
            }
            finally
            {
                agent.Die();
            }
        }
    }
}
