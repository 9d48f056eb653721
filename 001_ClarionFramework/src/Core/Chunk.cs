using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A labelled set of dimension-value pairs that the world registers by its world ID. As a
    /// dimension-value pair the chunk shares its world ID, with its type as the dimension and its
    /// label as the value.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class Chunk : IWorldObject, IEnumerable<DimensionValuePair>
    {
        [DataMember(Name = "WorldID")]
        private readonly Guid wID;
        [DataMember(Name = "Label")]
        private readonly IComparable label;
        [DataMember(Name = "DimensionValuePairs")]
        private readonly DimensionValueCollection dvs = new DimensionValueCollection();
        private DimensionValuePair dvRep;

        protected Chunk(Guid worldID, IComparable label)
        {
            wID = worldID;
            this.label = label;
        }

        public Guid WorldID { get { return wID; } }

        public IComparable LabelAsIComparable { get { return label; } }

        public DimensionValuePair AsDimensionValuePair
        {
            get
            {
                if (dvRep == null)
                    dvRep = new DimensionValuePair(wID, GetType().Name, (label ?? wID.ToString()));
                return dvRep;
            }
        }

        public int Count { get { return dvs.Count; } }

        public void Add(DimensionValuePair dv)
        {
            dvs.Add(dv);
        }

        public bool Contains(DimensionValuePair dv)
        {
            return dvs.Contains(dv);
        }

        public IEnumerator<DimensionValuePair> GetEnumerator()
        {
            return dvs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return ToString("", true);
        }

        public virtual string ToString(string indent, bool verbose)
        {
            string str = indent + GetType().Name + " " + label;
            return verbose && dvs.Count > 0 ? str + "\r\n" + dvs.ToString(indent + "\t") : str;
        }
    }

    /// <summary>
    /// A chunk of declarative knowledge.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class DeclarativeChunk : Chunk
    {
        public DeclarativeChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }

    /// <summary>
    /// A goal that the goal structure can hold.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class GoalChunk : Chunk
    {
        internal GoalChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }

    /// <summary>
    /// A chunk that an action-centred subsystem can choose.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class ActionChunk : Chunk
    {
        protected ActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }

    /// <summary>
    /// An action on the world outside the agent.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class ExternalActionChunk : ActionChunk
    {
        private static readonly ExternalActionChunk doNothing = new ExternalActionChunk(Guid.NewGuid(), "DO_NOTHING");

        internal ExternalActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }

        /// <summary>
        /// The action recommended when nothing is chosen.
        /// </summary>
        public static ExternalActionChunk DO_NOTHING { get { return doNothing; } }
    }

    /// <summary>
    /// An action that updates the goal structure: each pair holds the update as its dimension and
    /// the goal's world ID as its value.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class GoalStructureUpdateActionChunk : ActionChunk
    {
        internal GoalStructureUpdateActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }

        public void Add(GoalStructure.RecognizedActions action, GoalChunk goal)
        {
            Add(World.NewDimensionValuePair(action, goal.WorldID));
        }
    }

    /// <summary>
    /// An action that updates working memory (updates as dimensions, chunk IDs as values).
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class WorkingMemoryUpdateActionChunk : ActionChunk
    {
        internal WorkingMemoryUpdateActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }

    /// <summary>
    /// An action that asks the non-action-centred subsystem to reason.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class ReasoningRequestActionChunk : ActionChunk
    {
        internal ReasoningRequestActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }

    /// <summary>
    /// An action that asks the non-action-centred subsystem to retrieve knowledge or an episode.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class RetrieveRequestActionChunk : ActionChunk
    {
        internal RetrieveRequestActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }

    /// <summary>
    /// An action that changes parameters (targets as dimensions, parameter tuples as values).
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class ParameterChangeActionChunk : ActionChunk
    {
        internal ParameterChangeActionChunk(Guid worldID, IComparable label) : base(worldID, label) { }
    }
}
