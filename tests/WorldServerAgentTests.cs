/*
 * Runs the agent for a single cognitive cycle against a fixed view of two things, then checks the
 * action it picks and the targets it records. The view comes from the visual sensor event and the
 * choice from the action event, and both fire on the agent's own threads. The test therefore polls
 * for up to 20 seconds and then aborts the agent.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WorldServerAgent;
using WorldServerLibrary.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 002's agent driven through its own events with things made here: one cognitive cycle per
    /// case, the chosen action recorded by the action event.
    /// </summary>
    public class WorldServerAgentTests
    {
        [Theory]
        [InlineData(1, null, 30, 600, ClarionAgentActionType.ROTATE_CLOCKWISE)]
        [InlineData(3, "blue", 35, 600, ClarionAgentActionType.SACK_IT)]
        [InlineData(21, null, 120, 400, ClarionAgentActionType.GO_TO_FOOD)]
        [InlineData(3, "red", 120, 600, ClarionAgentActionType.GO_TO_JEWEL)]
        public void TheAgentChoosesItsActionFromWhatItSees(int category, string color, double distance, double fuel, ClarionAgentActionType expected)
        {
            // X1 and Y1 carry fractions, while the expected target below uses 100 and 200, so the
            // recorded coordinates are truncated.
            Thing thing = new Thing { CategoryId = category, Name = "Thing", X1 = 100.7, Y1 = 200.2, DistanceToCreature = distance };
            thing.Material.Color = color;
            // A nearer jewel whose colour is no goal, which the agent must pass over.
            Thing other = new Thing { CategoryId = 3, Name = "Other", X1 = 50, Y1 = 50, DistanceToCreature = 60 };
            other.Material.Color = "blue";
            ClarionAgent agent = new ClarionAgent { MaxNumberOfCognitiveCycles = 1 };
            agent.Creature.Fuel = fuel;
            agent.Creature.ActiveGoals.Add("red");
            ClarionAgentActionType? chosen = null;
            agent.OnNewVisualSensorialInformation += () => new[] { thing, other };
            agent.OnNewExternalActionSelected += action => chosen = action;

            agent.Run();
            Stopwatch watch = Stopwatch.StartNew();
            while (chosen == null && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(20);
            }
            agent.Abort(true);

            Assert.Equal(expected, chosen);
            double[] target = { 100, 200, (int)distance };
            if (expected == ClarionAgentActionType.SACK_IT)
            {
                Assert.Same(thing, agent.SackItItem);
            }
            // Only the go-to-jewel case fills param and only the go-to-food case fills param_food.
            // In every other case the first three entries of each stay zero.
            Assert.Equal(expected == ClarionAgentActionType.GO_TO_JEWEL ? target : new double[3], agent.param.Take(3));
            Assert.Equal(expected == ClarionAgentActionType.GO_TO_FOOD ? target : new double[3], agent.param_food.Take(3));
        }
    }
}
