/*
 * Drives a ClarionAgent only through its two events. The visual event takes what the agent sees in
 * each cycle from a View function, and the action event records each chosen action with its thing
 * and message. Run.Until starts the agent and lowers its cycle limit once the stop condition holds
 * or a minute has passed. It then waits until the thread that raised the visual event has ended,
 * aborts the agent and returns a copy of the actions. Helpers build the creature itself, a spot
 * and red jewels. The tests assert on the kind, target and order of the actions recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using ClarionSimulation;
using WorldServerLibrary.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 003's agent through its own two events: the test hands it the things it sees and records
    /// the actions it chooses.
    /// </summary>
    [Collection("Global rule parameters")]
    public class ClarionSimulationTests
    {
        private class Run
        {
            /// <summary>
            /// The agent's thread writes this list and the test thread reads it, and the lock on
            /// the list guards both sides.
            /// </summary>
            public readonly List<Tuple<ClarionAgentActionType, Thing, string>> Actions = new List<Tuple<ClarionAgentActionType, Thing, string>>();
            /// <summary>
            /// Called with the zero-based index of the cycle that asks for a view.
            /// </summary>
            public Func<int, IList<Thing>> View;
            /// <summary>
            /// The message returned to the agent for each LISTEN action.
            /// </summary>
            public Func<string> Heard = () => "Nobody spoke.";
            /// <summary>
            /// Holds the agent of the latest run, so that tests can read its private state
            /// afterwards.
            /// </summary>
            public ClarionAgent Agent;

            /// <summary>
            /// Runs the agent until the actions taken satisfy the condition (or a minute has
            /// passed), lets it end its cycle and returns the actions.
            /// </summary>
            public List<Tuple<ClarionAgentActionType, Thing, string>> Until(Func<List<Tuple<ClarionAgentActionType, Thing, string>>, bool> done)
            {
                ClarionAgent agent = Agent = new ClarionAgent();
                // Set by the first visual callback. The wait loop below needs it both to be set
                // and to have finished.
                Thread runner = null;
                Stopwatch watch = Stopwatch.StartNew();
                int cycle = 0;
                agent.OnNewVisualSensorialInformation += () =>
                {
                    runner = Thread.CurrentThread;
                    // The cycle that finds the condition met is the last one, so that the agent
                    // is never aborted in the middle of a cycle.
                    if (Done(done) || watch.Elapsed > TimeSpan.FromMinutes(1))
                        agent.MaxNumberOfCognitiveCycles = cycle + 1;
                    // The index is post-incremented: the first view gets 0, and if the condition
                    // is found met during the view with index 3, the limit becomes 4, which makes
                    // that cycle the last.
                    return View(cycle++);
                };
                agent.OnNewExternalActionSelected += (action, thing, message) =>
                {
                    lock (Actions)
                        Actions.Add(Tuple.Create(action, thing, message));
                    // Only LISTEN gets an answer; every other action gets an empty string.
                    return action == ClarionAgentActionType.LISTEN ? Heard() : "";
                };
                agent.Run();
                while (runner == null || runner.IsAlive)
                    Thread.Sleep(20);
                // Abort is called only after the cycle thread has ended.
                agent.Abort(true);
                // The copy is made under the lock, so the caller never shares the list with the
                // agent.
                lock (Actions)
                    return Actions.ToList();
            }

            private bool Done(Func<List<Tuple<ClarionAgentActionType, Thing, string>>, bool> done)
            {
                lock (Actions)
                    return done(Actions);
            }
        }

        /// <summary>
        /// The agent's own creature, with fuel set to 1000.
        /// </summary>
        private static Creature Self(double x, double y)
        {
            return new Creature { Name = "Self", CategoryId = 0, X1 = x, Y1 = y, Fuel = 1000 };
        }

        private static Thing Spot()
        {
            return new Thing { Name = "Spot", CategoryId = 4, X1 = 30, Y1 = 30 };
        }

        private static Thing Jewel(string name, double x, double y, double distance)
        {
            // The jewels are always red, which matches the leaflet items in the tests below.
            return new Thing { Name = name, CategoryId = 3, X1 = x, Y1 = y, DistanceToCreature = distance, Material = new Material { Color = "red" } };
        }

        [Fact]
        public void AWallAheadIsContouredAndThingsWithinReachAreEatenOrCollected()
        {
            // The wall is 10 units away on the same line, at x 410 against the creature's 400. The
            // run stops after the first action.
            Thing wall = new Thing { Name = "Wall", CategoryId = 1, X1 = 410, Y1 = 300, DistanceToCreature = 10 };
            var contour = new Run { View = c => new List<Thing> { Self(400, 300), Spot(), wall } }.Until(a => a.Count > 0);
            Assert.Equal(ClarionAgentActionType.CONTOUR_OBSTACLE, contour[0].Item1);
            Assert.Same(wall, contour[0].Item2);

            Thing food = new Thing { Name = "FoodTest", CategoryId = 21, X1 = 410, Y1 = 300, DistanceToCreature = 10 };
            // Food is in view only in cycle 0. After three actions, no later action may eat or
            // target it.
            var eat = new Run { View = c => c == 0 ? new List<Thing> { Self(400, 300), Spot(), food } : new List<Thing> { Self(400, 300), Spot() } }.Until(a => a.Count > 2);
            Assert.Equal(ClarionAgentActionType.EAT_FOOD, eat[0].Item1);
            Assert.Same(food, eat[0].Item2);
            Assert.DoesNotContain(eat.Skip(1), a => a.Item1 == ClarionAgentActionType.EAT_FOOD || a.Item2 == food);

            Thing jewel = Jewel("JewelCollectTest", 410, 300, 10);
            var collect = new Run { View = c => new List<Thing> { Self(400, 300), Spot(), jewel } }.Until(a => a.Count > 0);
            Assert.Equal(ClarionAgentActionType.COLLECT_JEWEL, collect[0].Item1);
            Assert.Same(jewel, collect[0].Item2);
        }

        [Fact]
        public void ACompletedLeafletIsDeliveredAtTheSpotWithTheJewelsItTakes()
        {
            Leaflet leaflet = new Leaflet { ID = 7, CategoryId = 5555, items = new List<LeafletItem> { new LeafletItem { color = "red", desiredQuantity = 1 } } };
            // The jewel lies 5 units from the creature and is shown only in the first view,
            // together with a leaflet that asks for one red jewel.
            Thing jewel = Jewel("JewelDeliverTest", 40, 35, 5);
            var actions = new Run
            {
                View = c => c == 0 ? new List<Thing> { Self(35, 35), Spot(), leaflet, jewel } : new List<Thing> { Self(35, 35), Spot(), leaflet }
            }.Until(a => a.Count > 2);
            Assert.Equal(ClarionAgentActionType.COLLECT_JEWEL, actions[0].Item1);
            Assert.Equal(ClarionAgentActionType.DELIVER_LEAFLET, actions[1].Item1);
            Assert.Same(leaflet, actions[1].Item2);
            // The red jewel left the collected pool with the delivery, so the leaflet is not
            // complete any more.
            Assert.NotEqual(ClarionAgentActionType.DELIVER_LEAFLET, actions[2].Item1);

            // A jewel seen at a new position was not collected: the leaflet stays incomplete.
            Thing moved = Jewel("JewelMovedTest", 600, 300, 500);
            // Records the latest view index, so the stop condition can end the run after 100
            // cycles even if fewer than two actions come.
            int cycles = 0;
            var notCollected = new Run
            {
                View = c => new List<Thing> { Self(35, 35), Spot(), leaflet, (cycles = c) == 0 ? moved : Jewel("JewelMovedTest", 610, 300, 500) }
            }.Until(a => a.Count > 1 || cycles > 100);
            Assert.DoesNotContain(notCollected, a => a.Item1 == ClarionAgentActionType.DELIVER_LEAFLET);
        }

        [Fact]
        public void AColourStaysNeededUntilAllItsJewelsAreCollected()
        {
            // The leaflet asks for two red jewels, but only one is shown and collected, so red
            // should still count as needed.
            Leaflet leaflet = new Leaflet { ID = 8, CategoryId = 5555, items = new List<LeafletItem> { new LeafletItem { color = "red", desiredQuantity = 2 } } };
            Thing jewel = Jewel("JewelHalfTest", 410, 300, 10);
            Run run = new Run { View = c => c == 0 ? new List<Thing> { Self(400, 300), Spot(), leaflet, jewel } : new List<Thing> { Self(400, 300), Spot(), leaflet } };
            var actions = run.Until(a => a.Count > 1);
            Assert.Equal(ClarionAgentActionType.COLLECT_JEWEL, actions[0].Item1);
            // Reads the agent's private jewelsActivation field through reflection by its name, so
            // renaming that field breaks this test.
            double[] activation = (double[])typeof(ClarionAgent).GetField("jewelsActivation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run.Agent);
            Assert.True(activation[(int)jewelColors.red] > 0);
        }

        [Fact]
        public void ACreatureNearbyTurnsItToTheExchangeWhichMovesOnWhenItHearsTheWordOfItsStep()
        {
            // Another creature 30 units away, on the same line as the agent.
            Creature other = new Creature { Name = "Other", CategoryId = 0, X1 = 430, Y1 = 300, DistanceToCreature = 30 };
            // The words are used as they stand, and the test expects the agent to say them in this
            // order.
            string[] words = { "hello", "carring", "bye" };
            int step = 0;
            Run run = new Run { View = c => new List<Thing> { Self(400, 300), Spot(), other } };
            // The other creature answers each listen with the word of the step the agent is on,
            // once the agent has said it.
            run.Heard = () =>
            {
                List<string> said = run.Actions.Where(a => a.Item1 == ClarionAgentActionType.TALK).Select(a => a.Item3).ToList();
                // The other creature answers only when the agent's last TALK matches the word of
                // the current step, and then moves to the next step. After the agent says "hello",
                // the next listen hears "Ok. Other says: hello" and step becomes 1.
                if (said.Count > 0 && said.Last() == words[step])
                    return "Ok. Other says: " + words[step++];
                return "Nobody spoke.";
            };
            // Stops after two talks, or after more than 60 actions if the exchange stalls.
            var actions = run.Until(a => a.Count(t => t.Item1 == ClarionAgentActionType.TALK) >= 2 || a.Count > 60);

            // While the other creature is near, every action must be a talk or a listen.
            Assert.All(actions, a => Assert.Contains(a.Item1, new[] { ClarionAgentActionType.TALK, ClarionAgentActionType.LISTEN }));
            List<string> talks = actions.Where(a => a.Item1 == ClarionAgentActionType.TALK).Select(a => a.Item3).ToList();
            Assert.Equal(new[] { "hello", "carring" }, talks.Take(2));
        }
    }
}
