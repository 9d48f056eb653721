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
    public class AgentTests
    {
        private static Agent NewFixedRuleAgent()
        {
            Agent agent = World.NewAgent("fixed");
            agent.ACS.Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE = 1;
            agent.ACS.Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 0;
            agent.ACS.Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE = 0;
            return agent;
        }

        private static ExternalActionChunk Choose(Agent agent, DimensionValuePair on, DimensionValuePair off)
        {
            SensoryInformation si = World.NewSensoryInformation(agent);
            si.Add(on, agent.Parameters.MAX_ACTIVATION);
            si.Add(off, agent.Parameters.MIN_ACTIVATION);
            agent.Perceive(si);
            ExternalActionChunk chosen = agent.GetChosenExternalAction(si);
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
            FixedRule turnRule = AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, turn,
                new SupportCalculator((input, rule) => input.Contains(wall, agent.Parameters.MAX_ACTIVATION) ? 1 : 0));
            FixedRule eatRule = AgentInitializer.InitializeActionRule(agent, FixedRule.Factory, eat,
                new SupportCalculator((input, rule) => input.Contains(food, agent.Parameters.MAX_ACTIVATION) ? 1 : 0));
            agent.Commit(turnRule);
            agent.Commit(eatRule);
            try
            {
                Assert.Same(turn, Choose(agent, wall, food));
                Assert.Same(eat, Choose(agent, food, wall));
                Assert.Same(ExternalActionChunk.DO_NOTHING, Choose(agent, none, wall));
                Assert.Equal(new HashSet<ICommitable> { turnRule, eatRule }, new HashSet<ICommitable>(agent.GetInternals(Agent.InternalContainers.ACTION_RULES)));

                agent.Retract(eatRule, Agent.InternalContainers.ACTION_RULES);
                Assert.DoesNotContain(eatRule, agent.GetInternals(Agent.InternalContainers.ACTION_RULES));
                Assert.Same(ExternalActionChunk.DO_NOTHING, Choose(agent, food, wall));
                Assert.True(agent.Remove(eatRule));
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
    }
}
