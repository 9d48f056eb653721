using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    /// <summary>
    /// The goals an agent holds, in the order they were set; the current goal is the last one set.
    /// Each entry is a goal's world ID, the time stamp it was set at and its activation.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class GoalStructure : IEnumerable<ChunkTuple>
    {
        /// <summary>
        /// SET adds a goal (or raises it to current), RESET removes it, SET_RESET removes every
        /// other goal and sets it, RESET_ALL removes every goal.
        /// </summary>
        public enum RecognizedActions { RESET_ALL, SET_RESET, RESET, SET }

        [DataMember(Name = "Goals")]
        private readonly List<Tuple<Guid, long, double>> goals = new List<Tuple<Guid, long, double>>();
        [DataMember(Name = "Parameters")]
        private readonly MotivationalSubsystem.MotivationalSubsystemParameters pars;

        internal GoalStructure(MotivationalSubsystem.MotivationalSubsystemParameters pars)
        {
            this.pars = pars;
        }

        /// <summary>
        /// The current goal; with no goal, the null pair with no activation.
        /// </summary>
        public Tuple<Guid, long, double> CG
        {
            get { lock (goals) return goals.Count > 0 ? goals.Last() : new Tuple<Guid, long, double>(DimensionValuePair.NULL_DV_PAIR.WorldID, -1, 0); }
        }

        /// <summary>
        /// The current goal, which can be read while the goal structure is being updated.
        /// </summary>
        public GoalChunkTuple CurrentGoal
        {
            get
            {
                lock (goals)
                {
                    if (goals.Count == 0)
                        return new GoalChunkTuple();
                    Tuple<Guid, long, double> g = goals.Last();
                    return new GoalChunkTuple(World.GetWorldObject(g.Item1) as GoalChunk, g.Item3, g.Item2);
                }
            }
        }

        internal IEnumerable<Tuple<Guid, long, double>> UnboxedCollection { get { return goals; } }

        internal void Update(RecognizedActions action, Guid goal, double activation, long timeStamp)
        {
            lock (goals)
            {
                if (action == RecognizedActions.RESET_ALL || action == RecognizedActions.SET_RESET ||
                    (action == RecognizedActions.SET && pars.CURRENT_GOAL_ACTIVATION_OPTION == MotivationalSubsystem.CurrentGoalActivationOptions.OnlyChoseOne))
                    goals.Clear();
                else
                    goals.RemoveAll(g => g.Item1 == goal);
                if (action == RecognizedActions.SET || action == RecognizedActions.SET_RESET)
                    goals.Add(new Tuple<Guid, long, double>(goal, timeStamp, activation));
            }
        }

        public IEnumerator<ChunkTuple> GetEnumerator()
        {
            List<Tuple<Guid, long, double>> gs;
            lock (goals)
                gs = goals.ToList();
            return gs.Select(g => new ChunkTuple(World.GetWorldObject(g.Item1) as Chunk, g.Item3, g.Item2)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
