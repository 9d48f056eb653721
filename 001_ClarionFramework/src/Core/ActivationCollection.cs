using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Templates;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A world object paired with its activation.
    /// </summary>
    public class ActivationTuple
    {
        public ActivationTuple(IWorldObject worldObject, double activation)
        {
            WORLD_OBJECT = worldObject;
            ACTIVATION = activation;
        }

        public IWorldObject WORLD_OBJECT { get; private set; }

        public double ACTIVATION { get; private set; }
    }

    /// <summary>
    /// Activations of world objects, keyed by world ID. Adding an object that is already held
    /// replaces its activation. Reading an object that is not held gives 0.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class ActivationCollection : IEnumerable<ActivationTuple>
    {
        [DataMember(Name = "Activations")]
        private Dictionary<Guid, double> acts = new Dictionary<Guid, double>();
        [DataMember(Name = "Objects")]
        private Dictionary<Guid, IWorldObject> objs = new Dictionary<Guid, IWorldObject>();

        public ActivationCollection()
        {
        }

        /// <summary>
        /// The live activations by world ID.
        /// </summary>
        public IDictionary<Guid, double> UnboxedCollection { get { return acts; } }

        public int Count { get { return acts.Count; } }

        public void Add(Guid worldID, double activation)
        {
            Add(World.GetWorldObject(worldID), worldID, activation);
        }

        public void Add(IWorldObject o, double activation)
        {
            Add(o, o.WorldID, activation);
        }

        private void Add(IWorldObject o, Guid id, double activation)
        {
            acts[id] = activation;
            if (o != null)
                objs[id] = o;
        }

        public void AddRange(ActivationCollection items)
        {
            foreach (ActivationTuple t in items)
                Add(t.WORLD_OBJECT, t.WORLD_OBJECT.WorldID, t.ACTIVATION);
        }

        public bool Contains(Guid worldID)
        {
            return acts.ContainsKey(worldID);
        }

        /// <summary>
        /// Whether the object is held with exactly this activation.
        /// </summary>
        public bool Contains(IWorldObject o, double activation)
        {
            double a;
            return acts.TryGetValue(o.WorldID, out a) && a == activation;
        }

        public bool Remove(IWorldObject o)
        {
            objs.Remove(o.WorldID);
            return acts.Remove(o.WorldID);
        }

        public double this[Guid worldID]
        {
            get
            {
                double a;
                return acts.TryGetValue(worldID, out a) ? a : 0;
            }
            set { Add(worldID, value); }
        }

        public double this[IWorldObject o]
        {
            get { return this[o.WorldID]; }
            set { Add(o, value); }
        }

        public IEnumerator<ActivationTuple> GetEnumerator()
        {
            foreach (KeyValuePair<Guid, double> a in acts.ToList())
            {
                IWorldObject o;
                if (!objs.TryGetValue(a.Key, out o))
                    o = World.GetWorldObject(a.Key);
                if (o != null)
                    yield return new ActivationTuple(o, a.Value);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            string str = "";
            foreach (ActivationTuple t in this)
                str += "\t" + t.WORLD_OBJECT.AsDimensionValuePair + ", Activation = " + t.ACTIVATION + "\r\n";
            return str.TrimEnd('\r', '\n');
        }
    }

    /// <summary>
    /// The activations an agent perceives at one time stamp. It is made by the world for one agent.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class SensoryInformation : ActivationCollection
    {
        [DataMember(Name = "TimeStamp")]
        private readonly long ts;
        [DataMember(Name = "AgentID")]
        private readonly Guid aID;

        internal SensoryInformation(Guid agentID, long timeStamp)
        {
            aID = agentID;
            ts = timeStamp;
            IsReasoningComplete = true;
        }

        public long TimeStamp { get { return ts; } }

        public Guid AffiliatedAgentID { get { return aID; } }

        /// <summary>
        /// Whether no reasoning on this input is still pending.
        /// </summary>
        public bool IsReasoningComplete { get; internal set; }

        /// <summary>
        /// Meta information of the agent's internals, e.g. the stimulus of a drive type. It is held
        /// as the activation of the world's pair for that type and reservation.
        /// </summary>
        public double this[Type internalType, Drive.MetaInfoReservations reservation]
        {
            get { return this[World.NewDimensionValuePair(internalType, reservation)]; }
            set { this[World.NewDimensionValuePair(internalType, reservation)] = value; }
        }
    }
}
