/*
 * Keeps one process-wide map from world ID to object, a cache that gives each dimension and value
 * a single pair, each agent's last perception time stamp, and its registered meta information, all
 * behind one lock. Objects enter through the New and Register paths and leave through Remove, and
 * lookups return null for an ID that is not registered. NewSensoryInformation advances an agent's
 * clock and can copy drive meta information from the agent's last perception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Clarion.Framework;
using Clarion.Framework.Core;

namespace Clarion
{
    /// <summary>
    /// The registry of the world's objects (dimension-value pairs, chunks and agents) by world
    /// ID, and the clock that stamps each agent's sensory information.
    /// </summary>
    public static class World
    {
        /// <summary>
        /// How a new sensory information object is made: with DrivesChange it carries over the
        /// meta information (such as drive stimuli) of the agent's last perception.
        /// </summary>
        public enum SensoryInformationIncrementOptions { None, DrivesChange }

        private static readonly object wLock = new object();
        private static readonly Dictionary<Guid, IWorldObject> objects = new Dictionary<Guid, IWorldObject>();
        private static readonly Dictionary<Tuple<object, V>, DimensionValuePair> pairs = new Dictionary<Tuple<object, V>, DimensionValuePair>();
        private static readonly Dictionary<Guid, long> lastStamps = new Dictionary<Guid, long>();
        private static readonly Dictionary<Guid, Dictionary<Agent.InternalWorldObjectContainers, HashSet<IWorldObject>>> metaInfo = new Dictionary<Guid, Dictionary<Agent.InternalWorldObjectContainers, HashSet<IWorldObject>>>();
        /// <summary>
        /// Starts Off; as a TraceSwitch named ClarionLogging, its level can also come from the
        /// application's configuration, and LoggingLevel changes it at run time.
        /// </summary>
        private static readonly TraceSwitch loggingSwitch = new TraceSwitch("ClarionLogging", "The level of the framework's trace output", "Off");

        static World()
        {
            // Registered when the class is first used, so these built-in objects resolve by ID
            // before any agent exists.
            Register(DimensionValuePair.NULL_DV_PAIR);
            Register(ExternalActionChunk.DO_NOTHING);
        }

        public static TraceLevel LoggingLevel
        {
            get { return loggingSwitch.Level; }
            set { loggingSwitch.Level = value; }
        }

        public static TraceSwitch LoggingSwitch { get { return loggingSwitch; } }

        /// <summary>
        /// Overwrites any object already stored under the same ID.
        /// </summary>
        private static T Register<T>(T o) where T : IWorldObject
        {
            lock (wLock)
                objects[o.WorldID] = o;
            return o;
        }

        public static void Add(Agent a)
        {
            Register(a);
        }

        public static Agent NewAgent(IComparable name = null)
        {
            // The agent is registered before its subsystems are set up, so GetAgent finds it
            // during InitializeSubsystems.
            Agent a = new Agent(Guid.NewGuid(), name);
            Add(a);
            a.InitializeSubsystems();
            return a;
        }

        /// <summary>
        /// The world's pair for this dimension and value, made the first time it is asked for.
        /// </summary>
        public static DimensionValuePair NewDimensionValuePair(object dimension, IComparable value)
        {
            Tuple<object, V> key = new Tuple<object, V>(dimension, new V(value));
            lock (wLock)
            {
                DimensionValuePair dv;
                // A cached pair is reused only while it is still registered. After Remove, the
                // next request makes a new pair with a new ID and replaces the cache entry, so the
                // old ID stays unresolved.
                if (!pairs.TryGetValue(key, out dv) || !objects.ContainsKey(dv.WorldID))
                {
                    dv = new DimensionValuePair(Guid.NewGuid(), dimension, value);
                    pairs[key] = dv;
                    objects[dv.WorldID] = dv;
                }
                return dv;
            }
        }

        public static ExternalActionChunk NewExternalActionChunk(IComparable label = null)
        {
            return Register(new ExternalActionChunk(Guid.NewGuid(), label));
        }

        public static GoalChunk NewGoalChunk(IComparable label = null)
        {
            return Register(new GoalChunk(Guid.NewGuid(), label));
        }

        public static GoalStructureUpdateActionChunk NewGoalStructureUpdateActionChunk(IComparable label = null)
        {
            return Register(new GoalStructureUpdateActionChunk(Guid.NewGuid(), label));
        }

        /// <summary>
        /// A new sensory information object for the agent, stamped at least PERCEPTION_TIME after
        /// the last one made for it, so that the agent perceives every one.
        /// </summary>
        public static SensoryInformation NewSensoryInformation(Agent agent, SensoryInformationIncrementOptions option = SensoryInformationIncrementOptions.None)
        {
            long ts;
            lock (wLock)
            {
                long last;
                // The stamp is taken under the lock so concurrent calls get distinct stamps. With
                // PERCEPTION_TIME 50, an agent's first three objects are stamped 50, 100 and 150.
                ts = lastStamps.TryGetValue(agent.WorldID, out last) ? last + agent.Parameters.PERCEPTION_TIME : agent.Parameters.PERCEPTION_TIME;
                lastStamps[agent.WorldID] = ts;
            }
            SensoryInformation si = new SensoryInformation(agent.WorldID, ts);
            SensoryInformation lastPerc = agent.LastPerception;
            if (option == SensoryInformationIncrementOptions.DrivesChange && lastPerc != null)
            {
                // Only pairs whose dimension is a Type are copied, which is the form
                // Drive.GetStimulusPair uses for drive stimuli; everything else in the last
                // perception is dropped.
                foreach (ActivationTuple t in lastPerc.Where(t => t.WORLD_OBJECT.AsDimensionValuePair.Dimension is Type))
                    si.Add(t.WORLD_OBJECT, t.ACTIVATION);
            }
            return si;
        }

        public static bool Remove(IWorldObject o)
        {
            // Only the ID map is changed; the pair cache and the meta information sets keep their
            // entries, and the result is false when the ID was not registered.
            lock (wLock)
                return objects.Remove(o.WorldID);
        }

        public static IWorldObject GetWorldObject(Guid worldID)
        {
            IWorldObject o;
            lock (wLock)
                objects.TryGetValue(worldID, out o);
            return o;
        }

        public static Agent GetAgent(Guid agentID)
        {
            return GetWorldObject(agentID) as Agent;
        }

        public static DimensionValuePair GetDimensionValuePair(Guid worldID)
        {
            IWorldObject o = GetWorldObject(worldID);
            return (o == null) ? null : o.AsDimensionValuePair;
        }

        public static ActionChunk GetActionChunk(Guid worldID)
        {
            return GetWorldObject(worldID) as ActionChunk;
        }

        /// <summary>
        /// The action chunk with this label (the first found, if several share it).
        /// </summary>
        public static ActionChunk GetActionChunk(IComparable label)
        {
            // Searches every registered object. The dictionary's enumeration order decides which
            // chunk is returned when labels repeat, and null is returned when none matches.
            lock (wLock)
                return objects.Values.OfType<ActionChunk>().FirstOrDefault(a => Equals(a.LabelAsIComparable, label));
        }

        public static IEnumerable<ActionChunk> GetActionChunksContainingDV(DimensionValuePair dv)
        {
            // The matches are copied into a list inside the lock, so the result does not change as
            // objects are added later.
            lock (wLock)
                return objects.Values.OfType<ActionChunk>().Where(a => a.Contains(dv)).ToList();
        }

        public static void RegisterAgentMetaInfo(Guid agentID, Agent.InternalWorldObjectContainers container, params IWorldObject[] metaInfo)
        {
            lock (wLock)
            {
                // The per-agent map and the per-container set are made on first use.
                if (!World.metaInfo.ContainsKey(agentID))
                    World.metaInfo[agentID] = new Dictionary<Agent.InternalWorldObjectContainers, HashSet<IWorldObject>>();
                if (!World.metaInfo[agentID].ContainsKey(container))
                    World.metaInfo[agentID][container] = new HashSet<IWorldObject>();
                foreach (IWorldObject o in metaInfo)
                {
                    World.metaInfo[agentID][container].Add(o);
                    // Meta information also becomes resolvable by ID, replacing any object stored
                    // under the same ID.
                    objects[o.WorldID] = o;
                }
            }
        }

        public static void UnregisterAgentMetaInfo(Guid agentID, Agent.InternalWorldObjectContainers container, params IWorldObject[] metaInfo)
        {
            lock (wLock)
            {
                // Does nothing for an unknown agent or container. The objects stay in the ID map,
                // so they still resolve by ID.
                if (World.metaInfo.ContainsKey(agentID) && World.metaInfo[agentID].ContainsKey(container))
                    World.metaInfo[agentID][container].ExceptWith(metaInfo);
            }
        }
    }
}
