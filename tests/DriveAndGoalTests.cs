/*
 * Each test instance has its own agent, made by the field initializer and killed and removed from
 * World in Dispose, because xUnit makes a new instance for every test. The tests set up drives, a
 * goal selection module, the goal structure and working memory, then feed inputs through Perceive.
 * Perceive waits for the chosen action, so the input it returns holds what the agent merged into
 * it. Changes made on the agent's own threads are awaited with WaitFor, which polls for up to 20
 * seconds and then asserts. The lifecycle tests change the global activation bounds, publish a
 * modification before any perception, and make callers wait for actions.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Drives, goal selection, the goal structure and working memory, set up through World,
    /// AgentInitializer and Agent as the simulation's agent sets them up; then the agent's own
    /// lifecycle. One test changes the agents' global parameters.
    /// </summary>
    [Collection("Global rule parameters")]
    public class DriveAndGoalTests : IDisposable
    {
        private readonly Agent agent = World.NewAgent("driven");

        public void Dispose()
        {
            agent.Die();
            World.Remove(agent);
        }

        [Fact]
        public void TheSwitchedOnDriveMakesItsGoalTheCurrentGoal()
        {
            GoalChunk eat = World.NewGoalChunk("eat");
            GoalChunk fulfil = World.NewGoalChunk("fulfil leaflet");
            GoalStructureUpdateActionChunk toEat = World.NewGoalStructureUpdateActionChunk();
            GoalStructureUpdateActionChunk toFulfil = World.NewGoalStructureUpdateActionChunk();
            toEat.Add(GoalStructure.RecognizedActions.SET, eat);
            toFulfil.Add(GoalStructure.RecognizedActions.SET, fulfil);

            // Each perception moves a drive's deficit to half its current value.
            DeficitChangeProcessor halve = (input, target) => target.Deficit / 2;
            // The food drive starts with a deficit of 0.5.
            FoodDrive food = AgentInitializer.InitializeDrive<FoodDrive>(agent, FoodDrive.Factory, 0.5, halve);
            food.Commit(AgentInitializer.InitializeDriveComponent<DriveEquation>(food, DriveEquation.Factory));
            RecognitionAchievementDrive leaflet = AgentInitializer.InitializeDrive<RecognitionAchievementDrive>(agent, RecognitionAchievementDrive.Factory, 0.5, halve);
            leaflet.Commit(AgentInitializer.InitializeDriveComponent<DriveEquation>(leaflet, DriveEquation.Factory));
            agent.Commit(food);
            agent.Commit(leaflet);

            GoalSelectionModule module = AgentInitializer.InitializeMetaCognitiveModule<GoalSelectionModule>(agent, GoalSelectionModule.Factory);
            GoalSelectionEquation net = AgentInitializer.InitializeMetaCognitiveDecisionNetwork<GoalSelectionEquation>(module, GoalSelectionEquation.Factory);
            // The network reads the two drive strengths, and SetRelevance ties each goal action to
            // one drive with weight 1.0.
            net.Input.Add(food.GetDriveStrength(), 0);
            net.Input.Add(leaflet.GetDriveStrength(), 0);
            net.Output.Add(toEat, 0);
            net.Output.Add(toFulfil, 0);
            net.SetRelevance(toEat, food, 1.0);
            net.SetRelevance(toFulfil, leaflet, 1.0);
            module.Commit(net);
            agent.Commit(module);
            // With this option the next perception holds only the chosen current goal, as the last
            // assertions of this test check.
            agent.MS.Parameters.CURRENT_GOAL_ACTIVATION_OPTION = MotivationalSubsystem.CurrentGoalActivationOptions.OnlyChoseOne;

            PerceiveSwitches(1, 0);
            WaitFor(() => agent.CurrentGoal == eat);
            // The deficit is halved once, from 0.5 to 0.25. With the food switch at 1 the strength
            // is 0.25, and the leaflet drive's switch of 0 gives it a strength of 0.
            Assert.Equal(0.25, food.Deficit);
            Assert.Equal(0.25, food.Strength);
            Assert.Equal(0, leaflet.Strength);

            PerceiveSwitches(0, 1);
            WaitFor(() => agent.CurrentGoal == fulfil);
            // After two perceptions the leaflet drive's deficit is 0.5 halved twice, 0.125, and
            // its switch of 1 gives a strength of 0.125.
            Assert.Equal(0.125, leaflet.Strength);

            SensoryInformation next = PerceiveSwitches(0, 1);
            // The following perception holds the new goal at maximum activation and no entry for
            // the old one.
            Assert.Equal(agent.Parameters.MAX_ACTIVATION, next[fulfil]);
            Assert.False(next.Contains(eat.WorldID));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GoalsAndWorkingMemoryChunksAreInEachPerceptionUntilReset(bool resetAll)
        {
            GoalChunk goal = World.NewGoalChunk("explore");
            GoalChunk other = World.NewGoalChunk("rest");
            DeclarativeChunk note = new DeclarativeChunk(Guid.NewGuid(), "wall ahead");
            DeclarativeChunk otherNote = new DeclarativeChunk(Guid.NewGuid(), "food ahead");
            // A first perception before anything is set, so the goal and the chunk arrive between
            // perceptions.
            Perceive();

            agent.SetGoal(goal, 0.6);
            agent.SetWMChunk(note, 0.7);
            WaitFor(() => agent.CurrentGoal == goal && agent.ACS.WM.Contains(note));
            SensoryInformation si = Perceive();
            Assert.Equal(new[] { 0.6, 0.7 }, new[] { si[goal], si[note.WorldID] });

            // The reset versions replace what was set before, so the wait below also requires
            // working memory to be back to one chunk.
            agent.SetResetGoal(other, 0.5);
            agent.SetResetWMChunk(otherNote, 0.4);
            WaitFor(() => agent.CurrentGoal == other && agent.ACS.WM.Contains(otherNote) && agent.ACS.WM.Count == 1);
            si = Perceive();
            // The replaced goal and chunk read as 0 in the perception.
            Assert.Equal(new[] { 0, 0.5, 0, 0.4 }, new[] { si[goal], si[other], si[note.WorldID], si[otherNote.WorldID] });

            if (resetAll)
            {
                agent.ResetGoalStructure();
                agent.ResetWorkingMemory();
            }
            else
            {
                agent.ResetGoal(other);
                agent.ResetWMChunk(otherNote);
            }
            // Both ways of resetting must leave no current goal and an empty working memory.
            WaitFor(() => agent.CurrentGoal == null && agent.ACS.WM.Count == 0);
            si = Perceive();
            Assert.False(si.Contains(other.WorldID) || si.Contains(otherNote.WorldID));
        }

        [Fact]
        public void AGoalAndAChunkSetBeforeTheFirstPerceptionAreInIt()
        {
            GoalChunk goal = World.NewGoalChunk("explore");
            DeclarativeChunk note = new DeclarativeChunk(Guid.NewGuid(), "wall ahead");
            agent.SetGoal(goal, 0.6);
            agent.SetWMChunk(note, 0.7);
            WaitFor(() => agent.CurrentGoal == goal && agent.ACS.WM.Contains(note));
            SensoryInformation si = Perceive();
            Assert.Equal(new[] { 0.6, 0.7 }, new[] { si[goal], si[note.WorldID] });
        }

        [Fact]
        public void WorkingMemoryIsCopiedIntoAnArrayAndStaysWritable()
        {
            DeclarativeChunk note = new DeclarativeChunk(Guid.NewGuid(), "wall ahead");
            // Activation 0.7 at time stamp 1.
            agent.ACS.WM.Add(note, 0.7, 1);
            ChunkTuple[] copy = new ChunkTuple[1];
            agent.ACS.WM.CopyTo(copy, 0);
            Assert.True(agent.ACS.WM.Remove(note));
            // The copy keeps its activation after the chunk has left working memory.
            Assert.Equal(0.7, copy[0].ACTIVATION);
        }

        [Fact]
        public void ChunksOfATimeStampAreReadWhileWorkingMemoryChanges()
        {
            agent.ACS.WM.Add(new DeclarativeChunk(Guid.NewGuid(), "wall ahead"), 0.7, 5);
            agent.ACS.WM.Add(new DeclarativeChunk(Guid.NewGuid(), "food ahead"), 0.4, 5);
            int read = 0;
            // The loop reads the chunks of stamp 5 while adding chunks at stamp 6. It must not
            // throw, and it must see only the two chunks of stamp 5.
            foreach (ChunkTuple t in agent.ACS.WM[5])
                agent.ACS.WM.Add(new DeclarativeChunk(Guid.NewGuid(), "jewel " + read++), t.ACTIVATION, 6);
            Assert.Equal(2, read);
        }

        // The agent's lifecycle: perceiving, choosing and the configuration it starts with.

        [Fact]
        public void AnAgentMadeAfterTheActivationBoundsChangeUsesThem()
        {
            // The bounds must be set before NewAgent. They are restored to 1 and 0 in the finally
            // block, so later agents get the usual values.
            Agent.GlobalParameters.MAX_ACTIVATION = 2;
            Agent.GlobalParameters.MIN_ACTIVATION = 0.5;
            Agent bounded = World.NewAgent("bounded");
            try
            {
                Assert.Equal(new[] { 2, 0.5 }, new[] { bounded.Parameters.MAX_ACTIVATION, bounded.Parameters.MIN_ACTIVATION });
            }
            finally
            {
                Agent.GlobalParameters.MAX_ACTIVATION = 1;
                Agent.GlobalParameters.MIN_ACTIVATION = 0;
                bounded.Die();
                World.Remove(bounded);
            }
        }

        [Fact]
        public void AModificationPublishedBeforeAnyPerceptionReachesTheFirstPerception()
        {
            DimensionValuePair voice = World.NewDimensionValuePair("Auditory", "voice");
            SensoryInformation si = World.NewSensoryInformation(agent);
            ActivationCollection heard = new ActivationCollection();
            heard.Add(voice, 0.8);
            // The handler runs on its own long-running thread, because it is expected to block
            // until the agent perceives input with that time stamp.
            Task modify = Task.Factory.StartNew(() => ((ISubscribes<PerceivedSensoryInformationModifiedEventArgs>)agent).OnEventHandler(agent.ACS, new PerceivedSensoryInformationModifiedEventArgs(si.TimeStamp, heard)), TaskCreationOptions.LongRunning);
            // After 200 ms the handler must still be waiting, since nothing has been perceived
            // yet.
            Assert.False(modify.Wait(200));
            agent.Perceive(si);
            agent.GetChosenExternalAction(si);
            Assert.True(modify.Wait(TimeSpan.FromSeconds(20)));
            // The heard pair at 0.8 has been merged into the perceived input.
            Assert.Equal(0.8, si[voice]);
        }

        [Fact]
        public void CallersWaitingForActionsOfDifferentInputsAreAllAnswered()
        {
            SensoryInformation first = World.NewSensoryInformation(agent);
            SensoryInformation second = World.NewSensoryInformation(agent);
            // The caller for the second input starts first, and the sleeps keep the two callers in
            // that order.
            Task forSecond = Task.Factory.StartNew(() => agent.GetChosenExternalAction(second), TaskCreationOptions.LongRunning);
            Thread.Sleep(100);
            Task forFirst = Task.Factory.StartNew(() => agent.GetChosenExternalAction(first), TaskCreationOptions.LongRunning);
            Thread.Sleep(100);
            // Perceiving the first input must answer its caller even though the other caller
            // started waiting earlier.
            agent.Perceive(first);
            Assert.True(forFirst.Wait(TimeSpan.FromSeconds(5)));
            agent.Perceive(second);
            Assert.True(forSecond.Wait(TimeSpan.FromSeconds(5)));
        }

        private SensoryInformation PerceiveSwitches(double food, double leaflet)
        {
            return Perceive(si =>
            {
                // Writes each drive's switch value into the input under the drive's type and the
                // HalfSaturation reservation.
                si[typeof(FoodDrive), Drive.MetaInfoReservations.HalfSaturation] = food;
                si[typeof(RecognitionAchievementDrive), Drive.MetaInfoReservations.HalfSaturation] = leaflet;
            });
        }

        /// <summary>
        /// Perceives a new input and returns it once the agent has chosen its action for it, so
        /// that it holds what the agent merged into it.
        /// </summary>
        private SensoryInformation Perceive(Action<SensoryInformation> fill = null)
        {
            SensoryInformation si = World.NewSensoryInformation(agent);
            if (fill != null)
                fill(si);
            agent.Perceive(si);
            agent.GetChosenExternalAction(si);
            return si;
        }

        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!condition() && w.Elapsed < TimeSpan.FromSeconds(20))
                Thread.Sleep(10);
            // Checks once more, so that a timeout fails the test rather than returning quietly.
            Assert.True(condition());
        }
    }
}
