using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A chunk with its activation and the time stamp it was set at.
    /// </summary>
    public struct ChunkTuple
    {
        public ChunkTuple(Chunk chunk, double activation, long timeStamp) : this()
        {
            CHUNK = chunk;
            ACTIVATION = activation;
            TimeStamp = timeStamp;
        }

        public static ChunkTuple Empty { get { return new ChunkTuple(null, 0, -1); } }

        public Chunk CHUNK { get; private set; }

        public double ACTIVATION { get; private set; }

        public long TimeStamp { get; private set; }
    }

    /// <summary>
    /// A goal with its activation and the time stamp it was set at.
    /// </summary>
    public struct GoalChunkTuple
    {
        public GoalChunkTuple(GoalChunk chunk, double activation, long timeStamp) : this()
        {
            CHUNK = chunk;
            ACTIVATION = activation;
            TimeStamp = timeStamp;
        }

        public GoalChunk CHUNK { get; private set; }

        public double ACTIVATION { get; private set; }

        public long TimeStamp { get; private set; }
    }

    /// <summary>
    /// The stretch of time from which an episodic memory is to be made.
    /// </summary>
    public class Episode { }

    /// <summary>
    /// A requested value of a named parameter and the timing at which it is to be set. A tuple
    /// without a value is variable: the value comes from the action that requests it.
    /// </summary>
    public class ParameterTuple : IComparable
    {
        public ParameterTuple(string name, IComparable value, TimedEventArgs.Timings timing = TimedEventArgs.Timings.NOW, long timeStamp = -1)
        {
            NAME = name;
            VALUE = value;
            TIMING = timing;
            TIMESTAMP = timeStamp;
        }

        public string NAME { get; private set; }

        public IComparable VALUE { get; private set; }

        public TimedEventArgs.Timings TIMING { get; private set; }

        public long TIMESTAMP { get; private set; }

        public bool IsVariable { get { return VALUE == null; } }

        public int CompareTo(object o)
        {
            ParameterTuple p = o as ParameterTuple;
            return (p == null) ? 1 : string.CompareOrdinal(NAME + TIMING + VALUE, p.NAME + p.TIMING + p.VALUE);
        }

        public override string ToString()
        {
            return NAME + " = " + VALUE + " (" + TIMING + ")";
        }
    }

    /// <summary>
    /// The feedback for the choice made on the input at a time stamp, and the input that followed.
    /// </summary>
    public class LearningTuple
    {
        public LearningTuple(long timeStamp, double feedback, SensoryInformation newSI = null)
        {
            Time_Stamp = timeStamp;
            Feedback = feedback;
            NewSI = newSI;
        }

        public long Time_Stamp { get; private set; }

        public double Feedback { get; private set; }

        public SensoryInformation NewSI { get; private set; }
    }

    /// <summary>
    /// What the ACS keeps of one choice: the input, the chosen action, the components that
    /// recommended it and the candidates' activations.
    /// </summary>
    public class LocalEpisodicMemoryTuple
    {
        public LocalEpisodicMemoryTuple(SensoryInformation relatedSI, Guid chosenActionID, IEnumerable<ClarionComponent> componentsUsed, Dictionary<Guid, double> actionActivations, bool expectsNewSensoryInformation)
        {
            RelatedSI = relatedSI;
            ChosenActionID = chosenActionID;
            ComponentsUsed = componentsUsed.ToList();
            ExpectsNewSensoryInformation = expectsNewSensoryInformation;
        }

        public SensoryInformation RelatedSI { get; private set; }

        public Guid ChosenActionID { get; private set; }

        public IEnumerable<ClarionComponent> ComponentsUsed { get; private set; }

        public bool ExpectsNewSensoryInformation { get; private set; }
    }
}
