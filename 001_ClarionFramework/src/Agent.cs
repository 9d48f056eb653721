/*
 * Runs a cognitive agent between an external world and its four subsystems. Sensory information is
 * queued and held until every registered publisher has reported for its time stamp, then processed
 * on a dedicated perception thread, which merges goal-structure, working-memory and pending
 * modification activations into it and publishes it. Action recommendations are held the same way
 * and then pass through two threads: a queuing thread hands them one at a time to a delivery
 * thread, which records the chosen action, applies real-time pacing and notifies subscribers and
 * blocked callers. Subsystems and internals join a publish/subscribe mesh kept by
 * InitializePublisherSubscriber, and the per-timing counts in WaitPublishers decide when held work
 * is released. Parameters exist per agent and as a static global instance whose setters broadcast
 * changes to every other global instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// Represents an agent (i.e., a CLARION agent)
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class Agent : IWorldObject, ISubscribes<ParameterChangeRequestedEventArgs>, ISubscribes<ExternalActionRecommendedEventArgs>, ISubscribes<PerceivedSensoryInformationModifiedEventArgs>, ISubscribes<TimingHoldRequestedEventArgs>, ISubscribes, IPublishes<SensoryInformationPerceivedEventArgs>, IPublishes<LearningRequestedEventArgs>, IPublishes<GoalStructureUpdateRequestedEventArgs>, IPublishes<WorkingMemoryUpdateRequestedEventArgs>, IPublishes<NewExternalActionChosenEventArgs>, IPublishes
    {
        /// <summary>Enumeration representing the containers of the agent's internals</summary>
        public enum InternalContainers { 
            /// <summary>The drive internals associated with the agent's MS</summary>
            DRIVES, 
            /// <summary>The action-rule internals associated with the agent's ACS</summary>
            ACTION_RULES, 
            /// <summary>The implicit decision network internals associated with the agent's ACS</summary>
            IMPLICIT_DECISION_NETWORKS, 
            /// <summary>The associative rule internals associated with the agent's NACS</summary>
            ASSOCIATIVE_RULES, 
            /// <summary>The associative memory network internals associated with the agent's NACS</summary>
            ASSOCIATIVE_MEMORY_NETWORKS, 
            /// <summary>The associative episodic memory network internals associated with the agent's NACS</summary>
            ASSOCIATIVE_EPISODIC_MEMORY_NETWORKS, 
            /// <summary>The meta-cognitive module internals associated with the agent's MCS</summary>
            META_COGNITIVE_MODULES }

        /// <summary>Enumeration representing the containers of the agent's other world objects</summary>
        public enum InternalWorldObjectContainers {
            /// <summary>The goal structure world objects</summary>
            GOAL_STRUCTURE,
            /// <summary>The general knowledge world objects</summary>
            GENERAL_KNOWLEDGE,
            /// <summary>The working memory world objects</summary>
            WORKING_MEMORY,
            /// <summary>The meta info world objects</summary>
            META_INFO }

        /// <summary>
        /// Represents agent's parameters
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class AgentParameters
        {
            /// <summary>
            /// Static, so it is shared by every AgentParameters instance in the process. Only
            /// global instances attach Global_OnParameterChanged, so raising it from one global
            /// instance reaches all the other global instances and no local ones. Handler lists are
            /// not part of the data contract, which is why CompleteDeserialization attaches again.
            /// </summary>
            private static event EventHandler<ParameterChangeRequestedEventArgs> g_Agent_pEvent;
            /// <summary>
            /// The owning agent, null for the global instance. MAX_RESPONSE_TIME dereferences it
            /// for non-global instances, so a local instance needs an agent whose ACS has been
            /// created.
            /// </summary>
            [DataMember(Name = "AssociatedAgent")]
            private Agent agent;
            /// <summary>
            /// The field defaults apply only to an instance built without a source. Every agent's
            /// local parameters come from the copying constructor, which overwrites them with the
            /// source's values.
            /// </summary>
            [DataMember(Name = "PerceptionTime")]
            private long perceptionTime = 200;
            [DataMember(Name = "ActuationTime")]
            private long actuationTime = 500;
            /// <summary>
            /// When true, DoPerception records a wall-clock stamp in realTS for each accepted
            /// perception, and DeliverExternalAction sleeps until the response time has passed in
            /// wall-clock time.
            /// </summary>
            [DataMember(Name = "RealTime")]
            private bool inRealTime = false;
            [DataMember(Name = "MaximumActivation")]
            private double maxActivation = 1.0;
            [DataMember(Name = "MinimumActivation")]
            private double minActivation = 0.0;
            /// <summary>
            /// Fixed at construction. It decides whether setters broadcast and whether
            /// MAX_RESPONSE_TIME reads the ACS global or the agent-local decision time.
            /// </summary>
            [DataMember(Name = "IsGlobal")]
            private readonly bool isGlobal = false;

            /// <summary>
            /// Initializes an instance of the Parameters class
            /// </summary>
            /// <param name="agent">The agent associated with the parameters</param>
            /// <param name="isGlobal">Whether the parameters are shared by all agents</param>
            public AgentParameters(Agent agent = null, bool isGlobal = false) {
                // Only global instances subscribe. Non-global instances never hear broadcasts and
                // change only through their own setters, for example when the agent applies a
                // targeted parameter-change request.
                this.isGlobal = isGlobal;
                this.agent = agent;
                if (IsGlobal) 
                    g_Agent_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
            }

            /// <summary>
            /// Initializes an instance of the Agent.Parameters class
            /// </summary>
            /// <param name="p">Another instance of the Agent.Parameters class</param>
            /// <param name="agent">The agent associated with the parameters</param>
            /// <param name="isGlobal">Whether the paramters are shared by all agents</param>
            public AgentParameters(AgentParameters p, Agent agent = null, bool isGlobal = false) : this(agent, isGlobal) { 
                // The values go through the property setters after the chained constructor has set
                // isGlobal. Copying into a global instance therefore broadcasts each of the five
                // values in turn; copying into a local one just assigns the fields. The source
                // instance must not be null.
                PERCEPTION_TIME = p.PERCEPTION_TIME;
                ACTUATION_TIME = p.ACTUATION_TIME;
                IN_REAL_TIME = p.IN_REAL_TIME;
                MAX_ACTIVATION = p.MAX_ACTIVATION;
                MIN_ACTIVATION = p.MIN_ACTIVATION;
            }

            /// <summary>
            /// Processes an incoming global update request
            /// </summary>
            protected void Global_OnParameterChanged(object sender, ParameterChangeRequestedEventArgs e) {
                // The raising instance also receives its own broadcast and skips it here. Only the
                // first ParameterTuple is read, and the property is found by name on the runtime
                // type. SetValue runs the public setter, which sees the static in-progress flag
                // already set by the raiser and assigns the field without broadcasting again. An
                // unknown name throws ArgumentException back through the raiser's setter.
                if (sender != this)
                {
                    PropertyInfo property = this.GetType().GetProperty(e.Parameters.First().NAME);
                    if (property == null)
                        throw new ArgumentException("A global parameter with the name " + e.Parameters.First().NAME + " could not be found in the global parameters class");
                    property.SetValue(this, e.Parameters.First().VALUE, null);
                }
            }

            /// <summary>
            /// Processes a deserialize event
            /// </summary>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                // Needed because the static event's handler list is not serialized. Without this,
                // a deserialized global instance would stop receiving broadcasts from other global
                // instances.
                if (IsGlobal)
                    g_Agent_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
            }

            /// <summary>
            /// Whether parameter change event was invoked
            /// </summary>
            protected static bool ParameterChange_EventInvoked { get { return g_pEvent_Invoked; } set { g_pEvent_Invoked = value; } }
            /// <summary>
            /// Static, so while any global instance is broadcasting, setters on every instance,
            /// global or not, just assign their field. This flag stops the reflective set in
            /// Global_OnParameterChanged from raising the event again.
            /// </summary>
            private static bool g_pEvent_Invoked = false;

            /// <summary>
            /// Represents the amount of time to perceive the input (in msecs)
            /// </summary>
            public virtual long PERCEPTION_TIME
            {
                // This pattern is shared by all four settable parameters. A global instance
                // outside a broadcast sets the flag, raises the event so every other global
                // instance copies the value, stores its own copy and clears the flag. Example:
                // setting 300 on global instance G1 while G2 exists leaves both holding 300 and
                // the flag false. The tuple name must equal the property name, because receivers
                // look the property up by that string.
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_Agent_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("PERCEPTION_TIME", value, TimedEventArgs.Timings.NOW)));
                        perceptionTime = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        perceptionTime = value;
                }
                // DoPerception also reads this value as the minimum spacing between accepted
                // perceptions, and GetResponseTime adds it to every response time.
                get { return perceptionTime; }
            }

            /// <summary>
            /// Represents the amount of time to actuate the chosen action (in msecs)
            /// </summary>
            public virtual long ACTUATION_TIME
            {
                // Follows the broadcast pattern of PERCEPTION_TIME under the tuple name
                // ACTUATION_TIME.
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_Agent_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("ACTUATION_TIME", value, TimedEventArgs.Timings.NOW)));
                        actuationTime = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        actuationTime = value;
                }
                get { return actuationTime; }
            }

            /// <summary>
            /// Calculates the maximum response to a given input (in msecs)
            /// </summary>
            public virtual long MAX_RESPONSE_TIME {
                // Sums perception time, the fixed top-level decision time and actuation time. A
                // global instance reads the decision time from the ACS global parameters. A local
                // one reads its own agent's ACS, so InitializeSubsystems must have run. Example:
                // 200 + 300 + 500 gives 1000 msecs. GetResponseTime instead asks the ACS for a
                // per-input decision time.
                get { return IsGlobal ? perceptionTime + ActionCenteredSubsystem.GlobalParameters.TOP_LEVEL_DECISION_TIME + actuationTime : perceptionTime + agent.ACS.Parameters.TOP_LEVEL_DECISION_TIME + actuationTime; }
            }

            /// <summary>
            /// Represents the maximum activation all Chunks can have
            /// </summary>
            public virtual double MAX_ACTIVATION { 
                // Broadcast under the name MAX_ACTIVATION. Only this field changes; no chunk
                // activation is adjusted here.
                set 
                    {
                        if (IsGlobal && !ParameterChange_EventInvoked) {
                            ParameterChange_EventInvoked = true;
                            g_Agent_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("MAX_ACTIVATION", value, TimedEventArgs.Timings.NOW)));
                            maxActivation = value;
                            ParameterChange_EventInvoked = false;
                        }
                        else
                            maxActivation = value;}
                get { return maxActivation; }
            }

            /// <summary>
            /// Represents the minimum activation all Chunks can have
            /// </summary>
            public virtual double MIN_ACTIVATION { 
                // Follows the same broadcast pattern, under the name MIN_ACTIVATION.
                set {
                        if (IsGlobal && !ParameterChange_EventInvoked) {
                            ParameterChange_EventInvoked = true;
                            g_Agent_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("MIN_ACTIVATION", value, TimedEventArgs.Timings.NOW)));
                            minActivation = value;
                            ParameterChange_EventInvoked = false;
                        }
                        else
                            minActivation = value;}
                get { return minActivation; }
            }

            /// <summary>
            /// Represents whether real-time is enforced or whether processing occurs at computer speed
            /// </summary>
            public virtual bool IN_REAL_TIME
            {
                // DoPerception adds to realTS only if this was true when the input was perceived.
                // DeliverExternalAction reads realTS only if this is true when the action is
                // delivered.
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_Agent_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("IN_REAL_TIME", value, TimedEventArgs.Timings.NOW)));
                        inRealTime = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        inRealTime = value;
                }
                get { return inRealTime; }
            }

            /// <summary>
            /// Whether the parameters are Global-Agent parameters
            /// </summary>
            protected bool IsGlobal { get { return isGlobal; } }
        }

        /// <summary>
        /// Global parameters created by the static constructor. A new agent without explicit
        /// parameters copies them at construction. Later changes to g_p reach other global
        /// instances through the broadcast but not existing agents' local parameters, which are not
        /// global.
        /// </summary>
        private static Agent.AgentParameters g_p;

        /// <summary>
        /// Identity used for equality and hashing, and to check in Perceive that sensory
        /// information was created for this agent.
        /// </summary>
        [DataMember(Name = "WorldID")]
        private Guid wID;
        /// <summary>
        /// May be any comparable value and need not be unique. It falls back to the world ID when
        /// no name is given.
        /// </summary>
        [DataMember(Name = "AgentName")]
        private readonly IComparable agentName;
        /// <summary>
        /// Local copy consulted by the perception and delivery threads; changes here affect only
        /// this agent.
        /// </summary>
        [DataMember(Name = "LocalParameters")]
        private AgentParameters l_p;
        /// <summary>
        /// Built once in the constructor from the chunk representation and returned by
        /// AsDimensionValuePair.
        /// </summary>
        [DataMember(Name = "DVRepresentation")]
        private DimensionValuePair dvRep;
        /// <summary>
        /// Built once in the constructor from the world ID and name, and returned by
        /// AsDeclarativeChunk.
        /// </summary>
        [DataMember(Name = "ChunkRepresentation")]
        private DeclarativeChunk chRep;
        /// <summary>
        /// The subsystem fields stay null until InitializeSubsystems runs, and most public
        /// operations dereference them.
        /// </summary>
        [DataMember(Name = "ACS")]
        private ActionCenteredSubsystem acs;
        [DataMember(Name = "NACS")]
        private NonActionCenteredSubsystem nacs;
        [DataMember(Name = "MS")]
        private MotivationalSubsystem ms;
        [DataMember(Name = "MCS")]
        private MetaCognitiveSubsystem mcs;


        /// <summary>
        /// InitializePublisherSubscriber attaches each subscriber's PublisherAvailableEventHandler
        /// here, so raising this announces a new publisher to every current subscriber.
        /// </summary>
        private event EventHandler<PublisherAvailableEventArgs> publisherAvailable;
        private event EventHandler<PublisherRemovedEventArgs> publisherRemove;
        /// <summary>
        /// Each outbound event holds the handlers of subscribers that asked for that event type
        /// through Agent_OnSubscribeRequested. InvokeEvent fires them asynchronously.
        /// </summary>
        private event EventHandler<LearningRequestedEventArgs> LearningRequest;
        private event EventHandler<GoalStructureUpdateRequestedEventArgs> GoalStructureUpdateRequest;
        private event EventHandler<SensoryInformationPerceivedEventArgs> Percept;
        private event EventHandler<WorkingMemoryUpdateRequestedEventArgs> WorkingMemoryUpdateRequest;
        private event EventHandler<NewExternalActionChosenEventArgs> NewExternalActionChose;



        /// <summary>
        /// Internals created for this agent but not yet committed, each with the container Commit
        /// must route it to. Retract puts an internal back here, and Remove drops it.
        /// </summary>
        [DataMember(Name = "InitializingInternals")]
        private Dictionary<ICommitable, InternalContainers> initializing = new Dictionary<ICommitable, InternalContainers>();
        /// <summary>
        /// The one recommendation currently handed from the queuing thread to the delivery thread.
        /// It is written only after daReadyHandle shows the delivery thread is idle.
        /// </summary>
        private ExternalActionRecommendedEventArgs da_input;
        /// <summary>
        /// Recommendations waiting for their EXTERNAL_ACTION_DELIVERY hold to clear, keyed and
        /// sorted by the related input's time stamp. A later recommendation for the same input
        /// replaces the earlier one. _dahlocker guards it, and StartDAThreads recreates both.
        /// </summary>
        private SortedDictionary<long, ExternalActionRecommendedEventArgs> da_hold;
        private ReaderWriterLockSlim _dahlocker;
        /// <summary>
        /// The perception most recently released by UpdateWaitPublisherHolds for DoPerception to
        /// process.
        /// </summary>
        private SensoryInformation p_current;
        /// <summary>
        /// Perceptions queued by Perceive and not yet released. Sorting by time stamp makes the
        /// earliest one the next to be released.
        /// </summary>
        private SortedDictionary<long, SensoryInformation> p_hold;
        /// <summary>
        /// Activation changes reported for a time stamp. DoPerception applies them to the first
        /// perception at or after that time stamp and then discards them.
        /// </summary>
        private Dictionary<long, List<ActivationCollection>> p_mods;
        private ReaderWriterLockSlim _phlocker;
        /// <summary>
        /// Actions chosen by the delivery thread, keyed by the related input's time stamp. An entry
        /// stays until the world acknowledges it. If the action expects new input, it stays until
        /// feedback or the next perception triggers learning.
        /// </summary>
        private Dictionary<long, NewExternalActionChosenEventArgs> exActs = new Dictionary<long, NewExternalActionChosenEventArgs>();
        /// <summary>
        /// Feedback received for an action that expects new input. It is kept until the next
        /// accepted perception and then sent to learning together with that perception.
        /// </summary>
        private Dictionary<long, double> exFeed = new Dictionary<long, double>();
        /// <summary>
        /// Running mean of response times over exActCount delivered actions. It is updated with
        /// integer arithmetic under _misclocker.
        /// </summary>
        [DataMember(Name = "AverageRT")]
        private long aveRT = 0;
        [DataMember(Name = "ExternalActionCount")]
        private long exActCount = 0;
        /// <summary>
        /// Wall-clock time at which each perception was accepted while IN_REAL_TIME was on.
        /// DeliverExternalAction consumes and removes the entry.
        /// </summary>
        private Dictionary<long, DateTime> realTS = new Dictionary<long, DateTime>();
        /// <summary>
        /// The last perception DoPerception accepted. It sets the earliest acceptable time stamp
        /// for the next perception and stamps goal and working-memory update requests.
        /// </summary>
        [DataMember(Name = "LastPerceptionTimeStamp")]
        private SensoryInformation lastPerc;
        /// <summary>
        /// The Kill methods clear these under a write lock on _alocker. Worker threads and event
        /// handlers read them under the read lock and stop or do nothing once they are cleared.
        /// </summary>
        private bool alive_p;
        private bool alive_da;
        /// <summary>
        /// Die sets this so the Start methods do not create threads again. CompleteDeserialization
        /// resets it.
        /// </summary>
        private bool dying;
        private Thread pThread;
        private Thread daThread;
        private Thread daQueueThread;
        /// <summary>
        /// Auto-reset signal that wakes DoPerception once for each released perception.
        /// </summary>
        private AutoResetEvent pWaitHandle;
        /// <summary>
        /// Per-time-stamp gates that block modification handlers whose time stamp has no queued
        /// perception yet. Perceive creates a gate already open, and a blocked handler creates a
        /// closed one. UpdateWaitPublisherHolds opens gates and removes them on a later pass.
        /// </summary>
        private Dictionary<long, ManualResetEventSlim> pHoldHandle;
        /// <summary>
        /// Released recommendations in delivery order, guarded by _daqlocker.
        /// </summary>
        private Queue<ExternalActionRecommendedEventArgs> daQueue;
        private ReaderWriterLockSlim _daqlocker;
        /// <summary>
        /// daWaitHandle wakes the delivery thread for a new da_input. daQueueHandle wakes the
        /// queuing thread when recommendations are queued. daReadyHandle tells the queuing thread
        /// that the delivery thread is idle.
        /// </summary>
        private AutoResetEvent daWaitHandle;
        private AutoResetEvent daQueueHandle;
        private AutoResetEvent daReadyHandle;
        /// <summary>
        /// _misclocker guards lastPerc, realTS, aveRT and exActCount; _nlocker guards exActs and
        /// exFeed; _alocker guards the alive flags and dying. ReaderWriterLockSlim is created
        /// without recursion support, so a thread holding one of these must release it before
        /// calling code that takes it again.
        /// </summary>
        private ReaderWriterLockSlim _misclocker = new ReaderWriterLockSlim();
        private ReaderWriterLockSlim _nlocker = new ReaderWriterLockSlim();
        private ReaderWriterLockSlim _alocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Monitor object on which GetChosenExternalAction callers wait and which
        /// DeliverExternalAction pulses.
        /// </summary>
        private object exWaitHandle = new object();

        /// <summary>
        /// For each timing, the publishers whose reports are counted before held work for a time
        /// stamp is released. UpdateWaitPublisherHolds sums the per-time-stamp counts across one
        /// timing's publishers. _wlocker guards it.
        /// </summary>
        private Dictionary<TimedEventArgs.Timings, Dictionary<IPublishes, WaitPublisherTuple>> WaitPublishers = new Dictionary<TimedEventArgs.Timings, Dictionary<IPublishes, WaitPublisherTuple>>();
        private ReaderWriterLockSlim _wlocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Every publisher currently in the mesh. The full set is replayed to each subscriber that
        /// joins.
        /// </summary>
        private HashSet<IPublishes> pubs = new HashSet<IPublishes>();

        /// <summary>
        /// Leaves the subsystems unset; the caller must follow up with InitializeSubsystems.
        /// </summary>
        internal Agent(Guid worldID, IComparable name = null, AgentParameters agent_pars = null)
        {
            this.wID = worldID;
            dying = false;
            // A null name falls back to the world ID, so Name is not null.
            if (name == null)
                agentName = wID;
            else
                agentName = name;
            // The chunk is built from the ID and name, and the dimension-value form is taken from
            // that chunk.
            chRep = new DeclarativeChunk(wID, agentName);
            dvRep = chRep.AsDimensionValuePair;
            // The parameters are copied, not shared. A null argument copies the current global
            // values; otherwise the given instance is copied. Neither copy is global, so this
            // agent's later parameter changes stay local.
            if (agent_pars == null)
                l_p = new AgentParameters(g_p, this);
            else
                l_p = new AgentParameters(agent_pars, this);

            // Adds the agent to the mesh as both subscriber and publisher. At this point pubs is
            // empty. The agent's own announcement is ignored by Agent_OnPublisherAvailable,
            // because the agent publishes none of the four event types that handler checks for.
            InitializePublisherSubscriber(this);

            // The agent registers itself as a continuous PERCEPTION wait publisher. Perceive
            // reports as the agent, so the agent's own report is part of the count before a queued
            // perception is released.
            WaitPublishers.Add(TimedEventArgs.Timings.PERCEPTION, new Dictionary<IPublishes, WaitPublisherTuple>());
            WaitPublishers[TimedEventArgs.Timings.PERCEPTION].Add(this, new WaitPublisherTuple());
            WaitPublishers[TimedEventArgs.Timings.PERCEPTION][this].AddContinuousWaitPublisherCounter();

            // The threads start here and wait on their handles. DoPerception and
            // DeliverExternalAction use ms and acs, so InitializeSubsystems must run before any
            // perception or recommendation is released.
            StartPThreads();
            StartDAThreads();
            
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + name + " was initialized");
        }

        /// <summary>
        /// Creates the subsystems in the order MS, MCS, ACS, NACS. Each one except the MCS joins
        /// the mesh as it is created, so it is told about the publishers already known and is
        /// announced to the subscribers already present. Every method that touches ms, acs, nacs or
        /// mcs depends on this having run.
        /// </summary>
        internal void InitializeSubsystems(ActionCenteredSubsystem.ActionCenteredSubsystemParameters acs_pars = null, NonActionCenteredSubsystem.NonActionCenteredSubsystemParameters nacs_pars = null, MotivationalSubsystem.MotivationalSubsystemParameters ms_pars = null) {
            ms = new MotivationalSubsystem(wID, ms_pars);
            InitializePublisherSubscriber(ms);
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s MS was initialized");
            mcs = new MetaCognitiveSubsystem();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s MCS was initialized");
            acs = new ActionCenteredSubsystem(wID, acs_pars);
            InitializePublisherSubscriber(acs);
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s ACS was initialized");
            nacs = new NonActionCenteredSubsystem(wID, nacs_pars);
            InitializePublisherSubscriber(nacs);
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s NACS was initialized");
        }

        /// <summary>
        /// Returns the agent's name or its WorldID if the agent isn't in the current world
        /// </summary>
        public static string TryGetName(Guid agentID) {
            // For an ID with no agent in the world, the result is the ID's string form.
            Agent a = World.GetAgent(agentID);
            return ((a == null) ? agentID : a.Name).ToString();
        }

        private void Agent_OnParameterChangeRequested(object sender, ParameterChangeRequestedEventArgs e)
        {
            // Only publishers of this event type are accepted, and only requests targeted at this
            // agent are applied. Each tuple is set by name on the local parameters through
            // reflection, so the name must match a property exactly. The local instance is not
            // global, so nothing is broadcast. An unknown name throws, and the tuples before it in
            // the request stay applied.
            if (sender is IPublishes<ParameterChangeRequestedEventArgs>)
            {
                if (this == e.Target)
                {
                    foreach (ParameterTuple pItem in e.Parameters)
                    {
                        PropertyInfo property = l_p.GetType().GetProperty(pItem.NAME);
                        if (property == null)
                            throw new ArgumentException("A parameter with the name " + pItem.NAME + " could not be found in the parameters class of Agent " + agentName);
                        property.SetValue(l_p, pItem.VALUE, null);
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " received a request to update parameter " + pItem.NAME + " from the " + sender.GetType().Name + " for time: " + e.TimeStamp);
                    }
                }
            }
        }

        private void Agent_OnExternalActionRecommended(object sender, ExternalActionRecommendedEventArgs e)
        {
            // The recommendation is stored under the related input's time stamp rather than the
            // event's own, so a second recommendation for the same input overwrites the first
            // while it is still held. The liveness read lock is released before
            // UpdateWaitPublisherHolds, because that method takes _alocker again and the
            // non-recursive lock would throw.
            if (sender is IPublishes<ExternalActionRecommendedEventArgs>)
            {
                _alocker.EnterReadLock();
                if (alive_da)
                {
                    _dahlocker.EnterWriteLock();
                    if (!da_hold.ContainsKey(e.RelatedInput.TimeStamp))
                        da_hold.Add(e.RelatedInput.TimeStamp, e);
                    else
                        da_hold[e.RelatedInput.TimeStamp] = e;
                    _dahlocker.ExitWriteLock();
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " received a external action recommendation from " + sender.GetType().Name + " for time: " + e.TimeStamp);
                    _alocker.ExitReadLock();
                    // Counts this publisher's report for each timing the event says it precedes.
                    // This is the step that can move held recommendations into the delivery queue.
                    UpdateWaitPublisherHolds((IPublishes)sender, e.RelatedInput.TimeStamp, e.Precedes);
                }
                else
                    _alocker.ExitReadLock();
            }
        }

        private void Agent_OnPerceivedSensoryInformationModified(object sender, PerceivedSensoryInformationModifiedEventArgs e)
        {
            if (sender is IPublishes<PerceivedSensoryInformationModifiedEventArgs>)
            {
                _alocker.EnterReadLock();
                if (alive_p)
                {
                    // The change is recorded for DoPerception to apply to the first perception at
                    // or after this time stamp.
                    _phlocker.EnterWriteLock();
                    if (!p_mods.ContainsKey(e.TimeStamp))
                        p_mods.Add(e.TimeStamp, new List<ActivationCollection>());
                    p_mods[e.TimeStamp].Add(e.SensoryInformationModifications);
                    // If the perception for this exact time stamp was already accepted, the change
                    // is also merged into it directly. The p_mods entry is kept as well.
                    if (lastPerc != null && lastPerc.TimeStamp == e.TimeStamp)
                    {
                        foreach (ActivationTuple at in (e.SensoryInformationModifications))
                            lastPerc.Add(at.WORLD_OBJECT, at.ACTIVATION);
                    }
                    // Blocks when the change is ahead of the perception being processed, or no
                    // perception has been processed yet, and no queued perception at or after its
                    // time stamp exists. Example: p_current at 100, a change for 200 and nothing
                    // queued. A closed gate for 200 is created, and the handler waits until
                    // Perceive(200) reaches UpdateWaitPublisherHolds, which opens gates at or
                    // below the released or reported time stamp.
                    if ((p_current == null || p_current.TimeStamp < e.TimeStamp) && !p_hold.Any(i => i.Key >= e.TimeStamp))
                    {
                        if (!pHoldHandle.ContainsKey(e.TimeStamp))
                            pHoldHandle.Add(e.TimeStamp, new ManualResetEventSlim(false));
                        // Both locks are dropped before waiting, so Perceive and
                        // UpdateWaitPublisherHolds can take them and open the gate.
                        _phlocker.ExitWriteLock();
                        _alocker.ExitReadLock();
                        pHoldHandle[e.TimeStamp].Wait();
                        _alocker.EnterReadLock();
                        // KillPThreads opens every gate. After shutdown the handler returns
                        // without reporting its count.
                        if (!alive_p)
                        {
                            _alocker.ExitReadLock();
                            return;
                        }
                        else
                            _phlocker.EnterWriteLock();
                    }
                    _phlocker.ExitWriteLock();
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "At " + e.TimeStamp + "- Agent " + agentName + " was notified by " + sender.GetType().Name + " that perceived sensory information needs to be modified. This modification will be processed when the next sensory information object is perceived");
                    _alocker.ExitReadLock();
                    // Reports this publisher's count for the timings the event precedes. That
                    // report can release the next queued perception.
                    UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
                }
                else
                    _alocker.ExitReadLock();
            }
        }

        private void Agent_OnTimingHoldRequest(object sender, TimingHoldRequestedEventArgs e)
        {
            // A publisher announces ahead of time that it will report for a time stamp. For each
            // timing it precedes, its count is raised only if it is registered for that timing and
            // is not continuous; otherwise the request is ignored. The matching decrement happens
            // in UpdateWaitPublisherHolds when the publisher's event arrives.
            _wlocker.EnterWriteLock();
            foreach (TimedEventArgs.Timings t in e.Precedes)
            {
                if (WaitPublishers.ContainsKey(t) && WaitPublishers[t].ContainsKey((IPublishes)sender) && !WaitPublishers[t][(IPublishes)sender].IsContinuous)
                {
                    WaitPublishers[t][(IPublishes)sender].IncrementCount(e.TimeStamp);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " was notified of a hold request from the " + sender.GetType().Name + " for timing " + t + " at time: " + e.TimeStamp);
                }
            }
            _wlocker.ExitWriteLock();
        }

        /// <summary>
        /// Holds _wlocker for the whole call and takes _alocker inside it, so callers must not hold
        /// _alocker. For each timing, the sender's count for the time stamp is lowered first. Then
        /// the counts of all that timing's publishers for the same time stamp are summed, and work
        /// is released only when the sum is zero or below.
        /// </summary>
        private void UpdateWaitPublisherHolds(IPublishes sender, long timeStamp, params TimedEventArgs.Timings[] timings)
        {
            _wlocker.EnterWriteLock();
            foreach (TimedEventArgs.Timings t in timings)
            {
                if (WaitPublishers.ContainsKey(t) && WaitPublishers[t].ContainsKey(sender))
                {
                    WaitPublishers[t][sender].DecrementCount(timeStamp);
                    // Example: two publishers registered for PERCEPTION with one count each at
                    // 1000. The first report leaves a sum of 1, so nothing is released. The second
                    // leaves 0 and releases.
                    int cnt = WaitPublishers[t].Values.Sum(i => i.Count(timeStamp));
                    if (cnt <= 0)
                    {
                        bool updated = false;
                        _alocker.EnterReadLock();
                        // For delivery, every held recommendation at or before this time stamp
                        // moves to the queue in ascending time-stamp order, because
                        // SortedDictionary enumerates by key. Example: held 100, 200 and 300 with
                        // time stamp 200 queues 100 then 200 and leaves 300 held. The locks here
                        // are taken in the order _daqlocker, then _dahlocker.
                        if (alive_da && t == TimedEventArgs.Timings.EXTERNAL_ACTION_DELIVERY)
                        {
                            _daqlocker.EnterWriteLock();
                            _dahlocker.EnterWriteLock();
                            foreach (KeyValuePair<long, ExternalActionRecommendedEventArgs> dv in da_hold.Where(e => e.Key <= timeStamp).ToList())
                            {
                                daQueue.Enqueue(dv.Value);
                                da_hold.Remove(dv.Key);
                                updated = true;
                            }
                            _dahlocker.ExitWriteLock();
                            _daqlocker.ExitWriteLock();
                            if (updated) daQueueHandle.Set();
                        }
                        // For perception, only the earliest queued perception is released per
                        // call, whatever time stamp was reported. The time stamp is then replaced
                        // by that perception's, so the gate pass and the counter reset below apply
                        // to it.
                        if (alive_p && t == TimedEventArgs.Timings.PERCEPTION)
                        {
                            _phlocker.EnterWriteLock();
                            if (p_hold.Count > 0)
                            {
                                p_current = p_hold.First().Value;
                                p_hold.Remove(p_current.TimeStamp);
                                pWaitHandle.Set();
                                timeStamp = p_current.TimeStamp;
                                updated = true;
                                // Gates at or below the released time stamp are opened so that
                                // waiting modification handlers proceed. Gates that are already
                                // open are removed instead, so each gate is removed on the first
                                // release pass after it opened.
                                foreach (KeyValuePair<long, ManualResetEventSlim> e in pHoldHandle.Where(h => h.Key <= timeStamp).ToList())
                                {
                                    if (e.Value.IsSet)
                                        pHoldHandle.Remove(e.Key);
                                    else
                                        e.Value.Set();
                                }
                            }
                            _phlocker.ExitWriteLock();
                        }
                        // Counters for every publisher of this timing are reset for the time stamp
                        // only when something was released. Otherwise the counts stay as they are.
                        if (updated)
                        {
                            foreach (IPublishes p in WaitPublishers[t].Keys.ToList())
                                WaitPublishers[t][p].Reset(timeStamp);
                            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " has initiated the " + t + " thread for time: " + timeStamp);
                        }
                        _alocker.ExitReadLock();
                    }
                    else
                    {
                        // Nothing is released yet. For perception, closed gates at or below the
                        // time stamp are still opened. This lets blocked modification handlers go
                        // on to report their own count rather than wait for a release that may
                        // depend on that report.
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " is waiting to be signaled by " + cnt + " more events before it initiates the " + t + " thread for time: " + timeStamp);
                        _alocker.EnterReadLock();
                        if (alive_p && t == TimedEventArgs.Timings.PERCEPTION)
                        {
                            _phlocker.EnterReadLock();
                            foreach (KeyValuePair<long, ManualResetEventSlim> e in pHoldHandle.Where(h => h.Key <= timeStamp && !h.Value.IsSet).ToList())
                                e.Value.Set();
                            _phlocker.ExitReadLock();
                        }
                        _alocker.ExitReadLock();
                    }
                }
            }
            _wlocker.ExitWriteLock();
        }

        private void Agent_OnSubscribeRequested(object sender, SubscribeRequestedEventArgs e)
        {
            // For each requested type, the first matching branch attaches the sender's handler.
            // IsAssignableFrom also matches a request for a type derived from the event type.
            // Except for the new-action event, the subscriber is then sent a timing specification
            // for that publication. The sender must implement the matching ISubscribes interface,
            // or the cast throws.
            foreach (Type t in e.SubscribeRequests)
            {
                if (typeof(SensoryInformationPerceivedEventArgs).IsAssignableFrom(t))
                {
                    Percept += ((ISubscribes<SensoryInformationPerceivedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, SensoryInformationPerceivedEventArgs.GeneratePublicationTimingSpec(true, true, true));
                }
                else if (typeof(WorkingMemoryUpdateRequestedEventArgs).IsAssignableFrom(t))
                {
                    WorkingMemoryUpdateRequest += ((ISubscribes<WorkingMemoryUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, WorkingMemoryUpdateRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(GoalStructureUpdateRequestedEventArgs).IsAssignableFrom(t))
                {
                    GoalStructureUpdateRequest += ((ISubscribes<GoalStructureUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, GoalStructureUpdateRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(LearningRequestedEventArgs).IsAssignableFrom(t))
                {
                    LearningRequest += ((ISubscribes<LearningRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, LearningRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(NewExternalActionChosenEventArgs).IsAssignableFrom(t))
                    NewExternalActionChose += ((ISubscribes<NewExternalActionChosenEventArgs>)sender).OnEventHandler;
            }
        }

        private void Agent_OnUnsubscribeRequested(object sender, UnsubscribeRequestedEventArgs e)
        {
            // Mirrors Agent_OnSubscribeRequested, with the first argument of each timing-spec
            // generator switched to false.
            foreach (Type t in e.UnsubscribeRequests)
            {
                if (typeof(SensoryInformationPerceivedEventArgs).IsAssignableFrom(t))
                {
                    // The handler removed here is a fresh delegate from the subscriber's
                    // OnEventHandler. It still matches the one attached earlier, because delegates
                    // compare equal by target and method.
                    Percept -= ((ISubscribes<SensoryInformationPerceivedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, SensoryInformationPerceivedEventArgs.GeneratePublicationTimingSpec(false, true, true));
                }
                else if (typeof(WorkingMemoryUpdateRequestedEventArgs).IsAssignableFrom(t))
                {
                    WorkingMemoryUpdateRequest -= ((ISubscribes<WorkingMemoryUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, WorkingMemoryUpdateRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(GoalStructureUpdateRequestedEventArgs).IsAssignableFrom(t))
                {
                    GoalStructureUpdateRequest -= ((ISubscribes<GoalStructureUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, GoalStructureUpdateRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(LearningRequestedEventArgs).IsAssignableFrom(t))
                {
                    LearningRequest -= ((ISubscribes<LearningRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, LearningRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(NewExternalActionChosenEventArgs).IsAssignableFrom(t))
                    NewExternalActionChose -= ((ISubscribes<NewExternalActionChosenEventArgs>)sender).OnEventHandler;
            }
        }

        /// <summary>
        /// Each handler in the invocation list is started separately with BeginInvoke, so the
        /// caller does not wait for subscribers, and handlers may run concurrently and in any
        /// order. The delegate is passed as the async state so that the completion callback can
        /// call EndInvoke on the delegate that started the call.
        /// </summary>
        public void InvokeEvent(SensoryInformationPerceivedEventArgs e)
        {
            if (Percept != null)
            {
                foreach (EventHandler<SensoryInformationPerceivedEventArgs> p in Percept.GetInvocationList())
                    p.BeginInvoke(this, e, delegate(IAsyncResult j) { ((EventHandler<SensoryInformationPerceivedEventArgs>)j.AsyncState).EndInvoke(j); }, p);
            }
        }

        /// <summary>
        /// Uses the same asynchronous fan-out as the perception event.
        /// </summary>
        public void InvokeEvent(WorkingMemoryUpdateRequestedEventArgs e)
        {
            if (WorkingMemoryUpdateRequest != null)
            {
                foreach (EventHandler<WorkingMemoryUpdateRequestedEventArgs> p in WorkingMemoryUpdateRequest.GetInvocationList())
                    p.BeginInvoke(this, e, delegate(IAsyncResult j) { ((EventHandler<WorkingMemoryUpdateRequestedEventArgs>)j.AsyncState).EndInvoke(j); }, p);
            }
        }

        /// <summary>
        /// Goal-structure requests from SetGoal and related methods fan out here the same way.
        /// </summary>
        public void InvokeEvent(GoalStructureUpdateRequestedEventArgs e)
        {
            if (GoalStructureUpdateRequest != null)
            {
                foreach (EventHandler<GoalStructureUpdateRequestedEventArgs> p in GoalStructureUpdateRequest.GetInvocationList())
                    p.BeginInvoke(this, e, delegate(IAsyncResult j) { ((EventHandler<GoalStructureUpdateRequestedEventArgs>)j.AsyncState).EndInvoke(j); }, p);
            }
        }

        /// <summary>
        /// Learning requests from both ReceiveFeedback overloads fan out here the same way.
        /// </summary>
        public void InvokeEvent(LearningRequestedEventArgs e)
        {
            if (LearningRequest != null)
            {
                foreach (EventHandler<LearningRequestedEventArgs> p in LearningRequest.GetInvocationList())
                    p.BeginInvoke(this, e, delegate(IAsyncResult j) { ((EventHandler<LearningRequestedEventArgs>)j.AsyncState).EndInvoke(j); }, p);
            }
        }

        /// <summary>
        /// DeliverExternalAction raises this once per delivered action, using the same fan-out.
        /// </summary>
        public void InvokeEvent(NewExternalActionChosenEventArgs e)
        {
            if (NewExternalActionChose != null)
            {
                foreach (EventHandler<NewExternalActionChosenEventArgs> p in NewExternalActionChose.GetInvocationList())
                    p.BeginInvoke(this, e, delegate(IAsyncResult j) { ((EventHandler<NewExternalActionChosenEventArgs>)j.AsyncState).EndInvoke(j); }, p);
            }
        }

        /// <summary>
        /// Only timing specifications for recommendations and modifications at delivery or
        /// perception timing change the hold registrations. Other event types or timings are
        /// ignored.
        /// </summary>
        private void Agent_OnPublicationTimingSpecified(object sender, PublicationTimingsSpecifiedEventArgs e)
        {
            foreach (PublicationTimingsSpecifiedEventArgs.TimingSpecificationTuple tst in e.Specifications)
            {
                if (tst.EventType == typeof(ExternalActionRecommendedEventArgs) || tst.EventType == typeof(PerceivedSensoryInformationModifiedEventArgs))
                {
                    if (tst.Timing == TimedEventArgs.Timings.EXTERNAL_ACTION_DELIVERY || tst.Timing == TimedEventArgs.Timings.PERCEPTION)
                    {
                        if (tst.IsRegistered)
                            AddWaitPublisher((IPublishes)sender, tst.Timing, tst.IsContinuous, tst.WaitAtStart);
                        else
                            RemoveWaitPublisher((IPublishes)sender, tst.Timing);
                    }
                }
            }
        }

        /// <summary>
        /// When a publisher of any of the four events this agent consumes appears, the agent asks
        /// it for all four types in one request.
        /// </summary>
        private void Agent_OnPublisherAvailable(object sender, PublisherAvailableEventArgs e)
        {
            if (sender is IPublishes<ParameterChangeRequestedEventArgs> || sender is IPublishes<ExternalActionRecommendedEventArgs> || sender is IPublishes<PerceivedSensoryInformationModifiedEventArgs> || sender is IPublishes<TimingHoldRequestedEventArgs>)
            {
                    ((IPublishes)sender).SubscribeRequestedEventHandler(this, new SubscribeRequestedEventArgs(typeof(ParameterChangeRequestedEventArgs), typeof(ExternalActionRecommendedEventArgs), typeof(PerceivedSensoryInformationModifiedEventArgs), typeof(TimingHoldRequestedEventArgs)));
            }
        }

        /// <summary>
        /// Withdraws all four subscriptions in one request, for the same set of publishers that
        /// Agent_OnPublisherAvailable subscribes to.
        /// </summary>
        private void Agent_OnPublisherRemoved(object sender, PublisherRemovedEventArgs e)
        {
            if (sender is IPublishes<ParameterChangeRequestedEventArgs> || sender is IPublishes<ExternalActionRecommendedEventArgs> || sender is IPublishes<PerceivedSensoryInformationModifiedEventArgs> || sender is IPublishes<TimingHoldRequestedEventArgs>)
            {
                ((IPublishes)sender).UnsubscribeRequestedEventHandler(this, new UnsubscribeRequestedEventArgs(typeof(ParameterChangeRequestedEventArgs), typeof(ExternalActionRecommendedEventArgs), typeof(PerceivedSensoryInformationModifiedEventArgs), typeof(TimingHoldRequestedEventArgs)));
            }
        }

        /// <summary>
        /// Creates the timing and publisher entries on first use, so repeated registration reuses
        /// one tuple.
        /// </summary>
        private void AddWaitPublisher(IPublishes p, TimedEventArgs.Timings timing, bool isContinuous, bool waitAtStart)
        {
            _wlocker.EnterWriteLock();
            if (!WaitPublishers.ContainsKey(timing))
                WaitPublishers.Add(timing, new Dictionary<IPublishes, WaitPublisherTuple>());
            if (!WaitPublishers[timing].ContainsKey(p))
                WaitPublishers[timing].Add(p, new WaitPublisherTuple());
            if (isContinuous)
                WaitPublishers[timing][p].AddContinuousWaitPublisherCounter();
            // A waitAtStart registration for a timing other than PERCEPTION starts with one
            // pending hold recorded under time stamp -1.
            if (waitAtStart && timing != TimedEventArgs.Timings.PERCEPTION)
                WaitPublishers[timing][p].IncrementCount(-1);
            _wlocker.ExitWriteLock();
        }

        /// <summary>
        /// A continuous registration is dropped first. The entry itself is removed only if the
        /// tuple reports it removable, and the timing's map goes when its last publisher does; a
        /// later AddWaitPublisher recreates it.
        /// </summary>
        private void RemoveWaitPublisher(IPublishes p, TimedEventArgs.Timings timing)
        {
            _wlocker.EnterWriteLock();
            if (WaitPublishers.ContainsKey(timing) && WaitPublishers[timing].ContainsKey(p))
            {
                if (WaitPublishers[timing][p].IsContinuous) WaitPublishers[timing][p].RemoveContinuousWaitPublisherCounter();
                if (WaitPublishers[timing][p].IsRemovable)
                {
                    WaitPublishers[timing].Remove(p);
                    if (WaitPublishers[timing].Count == 0)
                        WaitPublishers.Remove(timing);
                }
            }
            _wlocker.ExitWriteLock();
        }

        /// <summary>
        /// The subscriber side runs first: the object's handlers join the announcement events, and
        /// it is told about every known publisher. The publisher side then adds it to pubs once and
        /// announces it to all subscribers, including itself when it is both. Two such objects
        /// therefore learn of each other whichever joins first.
        /// </summary>
        internal void InitializePublisherSubscriber(object o)
        {
            if (o is ISubscribes)
            {
                publisherAvailable += ((ISubscribes)o).PublisherAvailableEventHandler;
                publisherRemove += ((ISubscribes)o).PublisherRemovedEventHandler;
                foreach (IPublishes p in pubs)
                    ((ISubscribes)o).PublisherAvailableEventHandler(p, new PublisherAvailableEventArgs());
            }
            if (o is IPublishes)
            {
                if (!pubs.Contains((IPublishes)o))
                    pubs.Add((IPublishes)o);
                if (publisherAvailable != null)
                    publisherAvailable((IPublishes)o, new PublisherAvailableEventArgs());
            }
        }

        /// <summary>
        /// The reverse of InitializePublisherSubscriber. A subscriber is detached from the
        /// announcement events and then asked to be unsubscribed by each known publisher through an
        /// UnsubscribeRequestedEventArgs that names no types.
        /// </summary>
        internal void RemovePublisherSubscriber(object o)
        {
            if (o is ISubscribes)
            {
                publisherAvailable -= ((ISubscribes)o).PublisherAvailableEventHandler;
                publisherRemove -= ((ISubscribes)o).PublisherRemovedEventHandler;
                foreach (IPublishes p in pubs)
                {
                    p.UnsubscribeRequestedEventHandler((ISubscribes)o, new UnsubscribeRequestedEventArgs());
                }
            }
            // A publisher leaves pubs before its removal is announced, so subscribers that join
            // later are not told about it.
            if (o is IPublishes)
            {
                if (pubs.Contains((IPublishes)o))
                    pubs.Remove((IPublishes)o);
                if (publisherRemove != null)
                    publisherRemove((IPublishes)o, new PublisherRemovedEventArgs());
            }
        }

        /// <summary>
        /// Delivery loop. It sets daReadyHandle before each wait, so the queuing thread hands over
        /// at most one recommendation at a time and does not overwrite da_input while it is in use.
        /// Liveness is checked again after every wake, because KillDAThreads also wakes the thread
        /// to end it.
        /// </summary>
        private void DeliverExternalAction()
        {
            _alocker.EnterReadLock();
            while (alive_da)
            {
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action thread (in agent " + agentName + ") is waiting for an external action recommendation to process");
                daReadyHandle.Set();
                _alocker.ExitReadLock();
                daWaitHandle.WaitOne();
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action thread (in agent " + agentName + ") was signaled at time: " + da_input?.TimeStamp + " and is handling the request");
                _alocker.EnterReadLock();
                if (alive_da)
                {
                    // The chosen action is resolved through the world. The response time is
                    // computed from the related input's time stamp, which also keys exActs.
                    ActionChunk ach = World.GetActionChunk(da_input.ChosenAction);
                    _nlocker.EnterWriteLock();
                    long rt = GetResponseTime(da_input.RelatedInput.TimeStamp);
                    // One action is recorded per related input time stamp. It stays until
                    // NotifyChosenActionReceived or a feedback path removes it.
                    exActs.Add(da_input.RelatedInput.TimeStamp, new NewExternalActionChosenEventArgs(da_input.RelatedInput, ach.WorldID, rt, da_input.ExpectsNewInput));
                    _nlocker.ExitWriteLock();
                    Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The following external action chunk is being delivered to the external world (by agent " + agentName + ") at time: " + (da_input.RelatedInput.TimeStamp + rt) + ":\r\n" + ach);
                    _misclocker.EnterWriteLock();
                    // Incremental mean computed with long integer division, so fractions are
                    // dropped at each step. Example: a first rt of 900 gives 900. A second rt of
                    // 1001 adds (1001 - 900) / 2 = 50, giving 950.
                    aveRT += (rt - aveRT) / ++exActCount;
                    _misclocker.ExitWriteLock();
                    // In real time, the thread sleeps for whatever part of the response time has
                    // not yet passed since the input was perceived. Example: rt 900 with 250 msecs
                    // elapsed sleeps 650; with 1000 elapsed the difference is negative and there
                    // is no sleep. The realTS entry for the input must exist.
                    if (Parameters.IN_REAL_TIME)
                    {
                        _misclocker.EnterReadLock();
                        int diff = (int)(rt - (long)DateTime.Now.Subtract(realTS[da_input.RelatedInput.TimeStamp]).TotalMilliseconds);
                        _misclocker.ExitReadLock();
                        if (diff > 0)
                            Thread.Sleep(diff);
                        _misclocker.EnterWriteLock();
                        realTS.Remove(da_input.RelatedInput.TimeStamp);
                        _misclocker.ExitWriteLock();
                    }
                    // This wakes every GetChosenExternalAction caller. Those callers recheck
                    // exActs in a loop, so a shared wake-up is enough.
                    lock (exWaitHandle)
                        Monitor.PulseAll(exWaitHandle);
                    // Subscribers are notified after blocked GetChosenExternalAction callers have
                    // been woken.
                    if (NewExternalActionChose != null)
                    {
                        InvokeEvent(new NewExternalActionChosenEventArgs(da_input.RelatedInput, da_input.ChosenAction, rt, da_input.ExpectsNewInput));
                    }
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action thread (in agent " + agentName + ") has signaled the external world about the new external action at time: " + (da_input.RelatedInput.TimeStamp + rt));
                }
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// Moves recommendations from daQueue to the delivery thread one at a time. It drains the
        /// queue before waiting, so a single daQueueHandle signal that covers several queued items
        /// does not strand any. It waits on daReadyHandle before each hand-off.
        /// </summary>
        private void DeliverExternalActionQueuing()
        {
            _alocker.EnterReadLock();
            while (alive_da)
            {
                _daqlocker.EnterWriteLock();
                ExternalActionRecommendedEventArgs toProcess = null;
                if (daQueue.Count > 0)
                    toProcess = daQueue.Dequeue();
                _daqlocker.ExitWriteLock();

                // Waits only while nothing could be dequeued. A wake with an empty queue loops
                // back into the wait.
                while (toProcess == null)
                {
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action queuing thread (in agent " + agentName + ") is waiting for an external action recommended event to be queued");
                    _alocker.ExitReadLock();
                    daQueueHandle.WaitOne();
                    _alocker.EnterReadLock();
                    if (!alive_da) break;
                    _daqlocker.EnterWriteLock();
                    if (daQueue.Count > 0)
                        toProcess = daQueue.Dequeue();
                    _daqlocker.ExitWriteLock();
                }

                if (alive_da)
                {
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action queue (in agent " + agentName + ") was de-queued at time: " + toProcess.TimeStamp);
                    // Only decides whether to log; the hand-off below waits on daReadyHandle in
                    // either case.
                    if (daThread.ThreadState == System.Threading.ThreadState.Running)
                    {
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action queuing thread (in agent " + agentName + ") is waiting for the deliver external action handling thread to be ready");
                    }
                    _alocker.ExitReadLock();
                    daReadyHandle.WaitOne();
                    _alocker.EnterReadLock();
                    // Liveness is checked again after the ready wait, because KillDAThreads also
                    // sets daReadyHandle.
                    if (alive_da)
                    {
                        da_input = toProcess;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The deliver external action queuing thread (in agent " + agentName + ") is signaling the deliver external action handling thread at time: " + toProcess.TimeStamp);
                        daWaitHandle.Set();
                    }
                }
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// Handles each released perception while holding the _phlocker write lock, so Perceive,
        /// modification handlers and gate updates wait while it runs.
        /// </summary>
        private void DoPerception()
        {
            _alocker.EnterReadLock();
            while (alive_p)
            {
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The perceived thread (in agent " + agentName + ") is waiting for a perception to process");
                _alocker.ExitReadLock();
                pWaitHandle.WaitOne();
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The perceived thread (in agent " + agentName + ") was signaled at time: " + p_current?.TimeStamp + " and is handling the request");
                _alocker.EnterReadLock();
                if (alive_p)
                {
                    _phlocker.EnterWriteLock();
                    // Accepts the first perception, or one at least PERCEPTION_TIME after the last
                    // accepted one. Example with the last at 1000 and PERCEPTION_TIME 200: 1200 is
                    // processed, 1100 is skipped with an error trace, and 1000 or earlier throws
                    // on this thread.
                    if (lastPerc == null || p_current.TimeStamp >= lastPerc.TimeStamp + Parameters.PERCEPTION_TIME)
                    {
                        ms.GSLocker.EnterReadLock();
                        Tuple<Guid, long, double> toAdd = ms.GS.CG;
                        // Goal activations are merged by keeping the larger of the existing and
                        // the goal activation. LIST adds every goal in the structure, STACK adds
                        // only the current goal, and any other option adds none.
                        switch (ms.Parameters.GOAL_STRUCTURE_BEHAVIOR_OPTION)
                        {
                            case MotivationalSubsystem.GoalStructureBehaviorOptions.LIST:
                                foreach (Tuple<Guid, long, double> t in ms.GS.UnboxedCollection)
                                {
                                    // For the current goal, the activation reported with CG is
                                    // used; other goals use their own entry's activation.
                                    if (t.Item1 == toAdd.Item1)
                                    {
                                        if (!p_current.Contains(toAdd.Item1))
                                            p_current.Add(toAdd.Item1, toAdd.Item3);
                                        else if (p_current[toAdd.Item1] < toAdd.Item3)
                                            p_current[toAdd.Item1] = toAdd.Item3;
                                    }
                                    else
                                    {
                                        if (!p_current.Contains(t.Item1))
                                            p_current.Add(t.Item1, t.Item3);
                                        else if (p_current[t.Item1] < t.Item3)
                                            p_current[t.Item1] = t.Item3;
                                    }
                                }
                                break;
                            case MotivationalSubsystem.GoalStructureBehaviorOptions.STACK:
                                if (!p_current.Contains(toAdd.Item1))
                                    p_current.Add(toAdd.Item1, toAdd.Item3);
                                else if (p_current[toAdd.Item1] < toAdd.Item3)
                                    p_current[toAdd.Item1] = toAdd.Item3;
                                break;
                        }
                        ms.GSLocker.ExitReadLock();
                        acs.WMLocker.EnterReadLock();
                        // Working-memory chunks are merged with the same larger-activation rule,
                        // after the goals.
                        foreach (Tuple<Guid, long, double> t in acs.WM.UnboxedCollection)
                        {
                            if (!p_current.Contains(t.Item1))
                                p_current.Add(t.Item1, t.Item3);
                            else if (p_current[t.Item1] < t.Item3)
                                p_current[t.Item1] = t.Item3;
                        }
                        acs.WMLocker.ExitReadLock();
                        // All recorded changes at or before this perception are flattened, grouped
                        // by chunk ID and reduced to the highest activation per ID. They are added
                        // after the goal and working-memory merge. Example: 900 {A: 0.3} and 1000
                        // {A: 0.7, B: 0.2} for a perception at 1000 give A 0.7 and B 0.2, and both
                        // keys are then removed.
                        var grouped = p_mods.Where(p => p.Key <= p_current.TimeStamp)
                            .Select(p => p.Value.Select(p2 => p2.UnboxedCollection.Select(dv => new { TS = p.Key, ID = dv.Key, Act = dv.Value })))
                            .SelectMany(e => e).SelectMany(e => e).GroupBy(e => e.ID);
                        var toModify = grouped.Select(p => new { ID = p.Key, Act = p.Max(e => e.Act) });
                        var removeUsed = grouped.Select(p => p.Select(p2 => p2.TS)).SelectMany(e => e).Distinct();
                        foreach (var m in toModify.ToList())
                        {
                            p_current.Add(m.ID, m.Act);
                        }
                        // Both queries are evaluated lazily over p_mods. The ToList calls
                        // materialize them before any key is removed, so nothing is enumerated
                        // while the dictionary changes.
                        foreach (long l in removeUsed.ToList())
                            p_mods.Remove(l);
                        _nlocker.EnterReadLock();
                        // If the previous accepted perception produced an action that expects new
                        // input, this perception completes that action's learning through the
                        // private ReceiveFeedback. _nlocker is released first, because
                        // ReceiveFeedback takes it for writing.
                        if (lastPerc != null && exActs.ContainsKey(lastPerc.TimeStamp) && exActs[lastPerc.TimeStamp].ExpectsNewInput)
                        {
                            SensoryInformation oldSI = exActs[lastPerc.TimeStamp].RelatedSI;
                            _nlocker.ExitReadLock();
                            ReceiveFeedback(oldSI.TimeStamp, p_current);
                        }
                        else
                            _nlocker.ExitReadLock();
                        // lastPerc is replaced under _misclocker, because goal and working-memory
                        // requests, LastPerception and serialization read it under that lock.
                        _misclocker.EnterWriteLock();
                        lastPerc = p_current;
                        if (Parameters.IN_REAL_TIME)
                            realTS.Add(p_current.TimeStamp, DateTime.Now);
                        _misclocker.ExitWriteLock();
                        Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "At " + p_current.TimeStamp + ", agent " + agentName + " perceived the following sensory information:\r\n" + p_current);
                        _phlocker.ExitWriteLock();
                        // The event is raised after _phlocker is released. Subscribers get the
                        // same SensoryInformation object that is now lastPerc.
                        InvokeEvent(new SensoryInformationPerceivedEventArgs(p_current));
                    }
                    else
                    {
                        // A time stamp at or before the last accepted one throws; a later one that
                        // is too close only logs and is dropped.
                        if (p_current.TimeStamp <= lastPerc.TimeStamp)
                        {
                            _phlocker.ExitWriteLock();
                            throw new ArgumentException("The sensory information (passed into the Perceive method of agent " + agentName + " at " + p_current.TimeStamp + ") is invalid because its time stamp is less than or equal to the time stamp for the last sensory information that was perceived (at " + lastPerc.TimeStamp + "). Remember that an agent MUST be given a new sensory information object each time its Perceive method is called.");
                        }
                        else
                        {
                            Trace.WriteLineIf(World.LoggingSwitch.TraceError, "The sensory information (passed into the Perceive method of agent " + agentName + " at " + p_current.TimeStamp + ") is being skipped because its time stamp falls between the last sensory information that was perceived and the value specified by the PERCEPTION_TIME parameter");
                            _phlocker.ExitWriteLock();
                        }
                    }
                }
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// Dictionary.Add rejects an internal that is already waiting here.
        /// </summary>
        internal void AddInitializingInternal(ICommitable agentInternal, InternalContainers destination)
        {
            initializing.Add(agentInternal, destination);
        }

        /// <summary>
        /// Adds an episode to idenfity an Episodic Memory that should be generated
        /// </summary>
        /// <param name="em">The episode to add</param>
        public void AddEpisode(Episode em)
        {
            // Forwards to the NACS; the agent keeps no copy of the episode.
            nacs.AddEpisode(em);
        }

        /// <summary>
        /// Adds a chunk to the NACS's collection of general knowledge (i.e., a specific Chunk is always active in the NACS)
        /// </summary>
        /// <param name="ch">The chunk to add</param>
        public void AddKnowledge(Chunk ch)
        {
            // Only the chunk's world ID is passed on.
            nacs.AddGeneralKnowledge(ch.WorldID);
        }

        /// <summary>
        /// Removes a chunk from the NACS's collection of general knowledge
        /// </summary>
        /// <param name="ch">The chunk to be removed</param>
        public void RemoveKnowledge(Chunk ch)
        {
            // Removal is also by world ID.
            nacs.RemoveGeneralKnowledge(ch.WorldID);
        }

        /// <summary>
        /// Sets the GoalChunk throughout the MS's GS
        /// </summary>
        /// <param name="g">The goal to set</param>
        /// <param name="activation">The activation of the goal</param>
        public void SetGoal(GoalChunk g, double activation)
        {
            // Goal changes are not applied directly. They go out as a single-action update event
            // to whatever subscribed to goal-structure updates.
            List<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions = new List<Tuple<GoalStructure.RecognizedActions, Guid, double>>();
            actions.Add(new Tuple<GoalStructure.RecognizedActions, Guid, double>(GoalStructure.RecognizedActions.SET, g.WorldID, activation));
            // The update is stamped with the last perception's time, or 0 before the first
            // perception.
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new GoalStructureUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// Resets the GoalChunk throughout the MS's GS
        /// </summary>
        public void ResetGoal(GoalChunk g)
        {
            // Uses the same stamping as SetGoal; RESET is sent with an activation of 0.
            List<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions = new List<Tuple<GoalStructure.RecognizedActions, Guid, double>>();
            actions.Add(new Tuple<GoalStructure.RecognizedActions, Guid, double>(GoalStructure.RecognizedActions.RESET, g.WorldID, 0));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new GoalStructureUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// The Set-Reset action throughout the MS's GS
        /// </summary>
        /// <param name="g">The goal to set-reset</param>
        /// <param name="activation">The activation of the goal</param>
        public void SetResetGoal(GoalChunk g, double activation)
        {
            // Uses the same stamping as SetGoal, with the caller's activation attached to
            // SET_RESET.
            List<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions = new List<Tuple<GoalStructure.RecognizedActions, Guid, double>>();
            actions.Add(new Tuple<GoalStructure.RecognizedActions, Guid, double>(GoalStructure.RecognizedActions.SET_RESET, g.WorldID, activation));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new GoalStructureUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// Resets the GS
        /// </summary>
        public void ResetGoalStructure()
        {
            List<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions = new List<Tuple<GoalStructure.RecognizedActions, Guid, double>>();
            // RESET_ALL names no goal, so Guid.Empty and an activation of 0 fill the other slots.
            actions.Add(new Tuple<GoalStructure.RecognizedActions, Guid, double>(GoalStructure.RecognizedActions.RESET_ALL, Guid.Empty, 0));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new GoalStructureUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// Sets the chunk throughout the ACS's WM
        /// </summary>
        /// <param name="ch">The chunk to set</param>
        /// <param name="activation">The activation of the chunk</param>
        public void SetWMChunk(Chunk ch, double activation) 
        {
            // Working-memory changes follow the goal pattern: a single action stamped with the
            // last perception time and published to working-memory subscribers.
            List<Tuple<WorkingMemory.RecognizedActions, Guid, double>> actions = new List<Tuple<WorkingMemory.RecognizedActions, Guid, double>>();
            actions.Add(new Tuple<WorkingMemory.RecognizedActions, Guid, double>(WorkingMemory.RecognizedActions.SET, ch.WorldID, activation));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new WorkingMemoryUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// Resets the chunk throughout the ACS's WM
        /// </summary>
        public void ResetWMChunk(Chunk ch) 
        {
            // RESET is sent with an activation of 0.
            List<Tuple<WorkingMemory.RecognizedActions, Guid, double>> actions = new List<Tuple<WorkingMemory.RecognizedActions, Guid, double>>();
            actions.Add(new Tuple<WorkingMemory.RecognizedActions, Guid, double>(WorkingMemory.RecognizedActions.RESET, ch.WorldID, 0));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new WorkingMemoryUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// The Set-Reset action throughout the ACS's WM
        /// </summary>
        /// <param name="ch">The chunk to set-reset</param>
        /// <param name="activation">the activation</param>
        public void SetResetWMChunk(Chunk ch, double activation) 
        {
            // The caller's activation travels with SET_RESET.
            List<Tuple<WorkingMemory.RecognizedActions, Guid, double>> actions = new List<Tuple<WorkingMemory.RecognizedActions, Guid, double>>();
            actions.Add(new Tuple<WorkingMemory.RecognizedActions, Guid, double>(WorkingMemory.RecognizedActions.SET_RESET, ch.WorldID, activation));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new WorkingMemoryUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// Resets the ACS's WM
        /// </summary>
        public void ResetWorkingMemory()
        {
            List<Tuple<WorkingMemory.RecognizedActions, Guid, double>> actions = new List<Tuple<WorkingMemory.RecognizedActions, Guid, double>>();
            // RESET_ALL names no chunk, so Guid.Empty is passed.
            actions.Add(new Tuple<WorkingMemory.RecognizedActions, Guid, double>(WorkingMemory.RecognizedActions.RESET_ALL, Guid.Empty, 0));
            _misclocker.EnterReadLock();
            long ts = lastPerc == null ? 0 : lastPerc.TimeStamp;
            _misclocker.ExitReadLock();
            InvokeEvent(new WorkingMemoryUpdateRequestedEventArgs(ts, actions));
        }

        /// <summary>
        /// Registers an asynchronous simulating environment with the agent
        /// </summary>
        /// <param name="subscriber">The environment</param>
        public void RegisterAsynchronousSimulatingEnvironment(ISubscribes<NewExternalActionChosenEventArgs> subscriber)
        {
            // The environment joins the mesh as a subscriber and is told about every known
            // publisher, including this agent. It can then ask for
            // NewExternalActionChosenEventArgs through Agent_OnSubscribeRequested.
            InitializePublisherSubscriber(subscriber);
        }

        /// <summary>
        /// Unregisters and existing asynchronous simulating environment with the agent
        /// </summary>
        /// <param name="subscriber">The environment</param>
        public void UnregisterAsynchronousSimulatingEnvironment(ISubscribes<NewExternalActionChosenEventArgs> subscriber)
        {
            // Detaches the environment and asks each known publisher to unsubscribe it.
            RemovePublisherSubscriber(subscriber);
        }

        /// <summary>
        /// Returns all of the internals for the specific InternalContainer and any additional containers
        /// </summary>
        /// <param name="container">The first internal container</param>
        /// <param name="additionalContainers">The other internal containers you want</param>
        /// <returns>All the internals from the specified containers</returns>
        public IEnumerable<ICommitable> GetInternals(InternalContainers container, params InternalContainers[] additionalContainers)
        {
            // Results are concatenated in argument order, and a container named twice is added
            // twice.
            List<ICommitable> internals = new List<ICommitable>();
            switch (container)
            {
                case InternalContainers.DRIVES:
                    internals.AddRange(ms.Drives);
                    break;
                case InternalContainers.ACTION_RULES:
                    internals.AddRange(acs.ARS);
                    break;
                case InternalContainers.IMPLICIT_DECISION_NETWORKS:
                    internals.AddRange(acs.IDN);
                    break;
                case InternalContainers.ASSOCIATIVE_RULES:
                    internals.AddRange(nacs.ARS);
                    break;
                case InternalContainers.ASSOCIATIVE_MEMORY_NETWORKS:
                    internals.AddRange(nacs.AMN);
                    break;
                case InternalContainers.ASSOCIATIVE_EPISODIC_MEMORY_NETWORKS:
                    // Episodic memory networks contribute nothing to this list.
                    break;
                case InternalContainers.META_COGNITIVE_MODULES:
                    internals.AddRange(mcs.Modules);
                    break;
            }
            foreach (InternalContainers c in additionalContainers)
            {
                switch (c)
                {
                    case InternalContainers.DRIVES:
                        internals.AddRange(ms.Drives);
                        break;
                    case InternalContainers.ACTION_RULES:
                        internals.AddRange(acs.ARS);
                        break;
                    case InternalContainers.IMPLICIT_DECISION_NETWORKS:
                        internals.AddRange(acs.IDN);
                        break;
                    case InternalContainers.ASSOCIATIVE_RULES:
                        internals.AddRange(nacs.ARS);
                        break;
                    case InternalContainers.ASSOCIATIVE_MEMORY_NETWORKS:
                        internals.AddRange(nacs.AMN);
                        break;
                    case InternalContainers.ASSOCIATIVE_EPISODIC_MEMORY_NETWORKS:
                        break;
                    case InternalContainers.META_COGNITIVE_MODULES:
                        internals.AddRange(mcs.Modules);
                        break;
                }
            }
            return internals;
        }

        /// <summary>
        /// Returns all of the agent's internals
        /// </summary>
        /// <returns>All the agent's internals</returns>
        public IEnumerable<ICommitable> GetInternals()
        {
            // Covers every container except episodic memory networks, in the order MS, ACS, NACS,
            // MCS.
            List<ICommitable> internals = new List<ICommitable>();
            internals.AddRange(ms.Drives);
            internals.AddRange(acs.ARS);
            internals.AddRange(acs.IDN);
            internals.AddRange(nacs.ARS);
            internals.AddRange(nacs.AMN);
            internals.AddRange(mcs.Modules);
            return internals;
        }

        /// <summary>
        /// Gets the agent's other WorldObjects in a particular container
        /// </summary>
        /// <param name="container">The container to obtain the objects from</param>
        /// <param name="additionalContainers">Additional containers</param>
        /// <returns>The objects in the specified containers</returns>
        public IEnumerable<IWorldObject> GetInternals(InternalWorldObjectContainers container, params InternalWorldObjectContainers[] additionalContainers)
        {
            // Only the goal-structure, general-knowledge and working-memory containers add
            // objects; META_INFO adds nothing here.
            List<IWorldObject> wObjs = new List<IWorldObject>();
            switch (container)
            {
                case InternalWorldObjectContainers.GENERAL_KNOWLEDGE:
                    wObjs.AddRange(nacs.GKS.Select(ch => ch.CHUNK));
                    break;
                case InternalWorldObjectContainers.GOAL_STRUCTURE:
                    wObjs.AddRange(ms.GS.Select(t => t.CHUNK));
                    break;
                case InternalWorldObjectContainers.WORKING_MEMORY:
                    wObjs.AddRange(acs.WM.Select(t => t.CHUNK));
                    break;
            }
            foreach (InternalWorldObjectContainers c in additionalContainers)
            {
                switch (c)
                {
                    case InternalWorldObjectContainers.GENERAL_KNOWLEDGE:
                        wObjs.AddRange(nacs.GKS.Select(ch => ch.CHUNK));
                        break;
                    case InternalWorldObjectContainers.GOAL_STRUCTURE:
                        wObjs.AddRange(ms.GS.Select(t => t.CHUNK));
                        break;
                    case InternalWorldObjectContainers.WORKING_MEMORY:
                        wObjs.AddRange(acs.WM.Select(t => t.CHUNK));
                        break;
                }
            }
            return wObjs;
        }

        /// <summary>
        /// Flushes out all agent's internals
        /// </summary>
        internal void FlushInternals()
        {
            // Each subsystem flushes its internals before it leaves the mesh.
            acs.FlushInternals(this);
            RemovePublisherSubscriber(acs);
            nacs.FlushInternals(this);
            RemovePublisherSubscriber(nacs);
            ms.FlushInternals(this);
            RemovePublisherSubscriber(ms);
            // The MCS is flushed but was not added to the mesh, so there is no entry of its own to
            // remove. The agent then removes itself, which also asks publishers to drop its
            // subscriptions.
            mcs.FlushInternals(this);
            RemovePublisherSubscriber(this);
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s internals have been flushed");
        }

        /// <summary>
        /// Perceives a sensory information object processing the information through all of the agent's subsystems
        /// </summary>
        /// <param name="si">The sensory information object to perceive</param>
        public void Perceive(SensoryInformation si)
        {
            // The sensory information must belong to this agent. Its time stamp must not already
            // be queued, because SortedDictionary.Add throws on a duplicate key.
            if (si.AffiliatedAgentID != this.wID)
                throw new ArgumentException("The agent cannot use the specified sensory information because the sensory information was not initialized for this agent.");

            _alocker.EnterReadLock();
            if (alive_p)
            {
                _phlocker.EnterWriteLock();
                p_hold.Add(si.TimeStamp, si);
                // The gate for a directly perceived time stamp starts open, so a modification
                // handler for that time stamp does not block. A closed gate that an earlier
                // handler created is kept as it is.
                if (!pHoldHandle.ContainsKey(si.TimeStamp))
                    pHoldHandle.Add(si.TimeStamp, new ManualResetEventSlim(true));
                _phlocker.ExitWriteLock();
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " received a perception for time: " + si.TimeStamp + " and has queued it");
                _alocker.ExitReadLock();
                // Reports the agent's own PERCEPTION count. If no other publisher is still pending
                // for this time stamp, the earliest queued perception is released to DoPerception.
                UpdateWaitPublisherHolds(this, si.TimeStamp, TimedEventArgs.Timings.PERCEPTION);
            }
            else
                _alocker.ExitReadLock();
        }

        /// <summary>
        /// Notifies the ACS of how good a chosen action was (this receive feedback MUST occur after the agent receives the next sensory information after the external action was taken)
        /// </summary>
        /// <param name="relatedSI">The sensory information the action was chosen for</param>
        /// <param name="feedback">The feedback</param>
        /// <param name="receivedAt">The time feedback is received (note that this is a modifier and SHOULD NOT BE USED unless you really know what you are doing)</param>
        public void ReceiveFeedback(SensoryInformation relatedSI, double feedback, long receivedAt = -1)
        {
            // Only the time stamp of the sensory information is used.
            ReceiveFeedback(relatedSI.TimeStamp, feedback, receivedAt);
        }

        /// <summary>
        /// Notifies the ACS of how good a chosen action was (this receive feedback MUST occur after the agent receives the next sensory information after the external action was taken)
        /// </summary>
        /// <param name="siTimeStamp">The time stamp of the sensory information the action was chosen for</param>
        /// <param name="feedback">The feedback</param>
        /// <param name="receivedAt">The time feedback is received (note that this is a modifier and SHOULD NOT BE USED unless you really know what you are doing)</param>
        public void ReceiveFeedback(long siTimeStamp, double feedback, long receivedAt = -1)
        {
            // Accepted only if the ACS holds performance data for the time stamp; otherwise it
            // throws. If the recorded action expects new input, the feedback is stored for the
            // next perception. Otherwise learning is requested now and the action record is
            // dropped. With no record at all, learning is stamped with the input's own time stamp.
            if (acs.HasLocalEM(siTimeStamp))
            {
                _nlocker.EnterWriteLock();
                if (exActs.ContainsKey(siTimeStamp))
                {
                    if (exActs[siTimeStamp].ExpectsNewInput)
                    {
                        // exFeed.Add rejects a second feedback for the same input before the next
                        // perception has consumed the first.
                        exFeed.Add(siTimeStamp, feedback);
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " received feedback " + feedback + " for the action chosen based on the sensory information at time stamp " + siTimeStamp + ", but needs to wait for new sensory information to be perceived before processing it");
                    }
                    else
                    {
                        // The learning request is stamped with the time the action was performed,
                        // unless receivedAt overrides it with a value other than -1.
                        InvokeEvent(new LearningRequestedEventArgs(receivedAt == -1 ? exActs[siTimeStamp].ActionPerformedAt : receivedAt, acs, new LearningTuple(siTimeStamp, feedback)));
                        exActs.Remove(siTimeStamp);
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "Agent " + agentName + " received feedback " + feedback + " for the action chosen based on the sensory information at time stamp " + siTimeStamp);
                    }
                }
                else
                {
                    // Without an action record there is no performance time, so the input's time
                    // stamp is used as the learning time.
                    InvokeEvent(new LearningRequestedEventArgs(siTimeStamp, acs, new LearningTuple(siTimeStamp, feedback)));
                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "Agent " + agentName + " received feedback " + feedback + " for the action chosen based on the sensory information at time stamp " + siTimeStamp);
                }
                _nlocker.ExitWriteLock();
            }
            else
                throw new ArgumentException("Performance information for the specified time stamp was not found.");
        }

        /// <summary>
        /// Notifies the ACS of how good a chosen action was (this receive feedback MUST occur after the agent receives the next sensory information after the external action was taken)
        /// </summary>
        /// <param name="siTimeStamp">The time stamp of the sensory information the action was chosen for</param>
        /// <param name="newSI">The new sensory information</param>
        private void ReceiveFeedback(long siTimeStamp, SensoryInformation newSI)
        {
            // Called from DoPerception with the newly accepted perception, and throws like the
            // public overload when the ACS has no performance data. Learning is stamped with the
            // new perception's time stamp.
            if (acs.HasLocalEM(siTimeStamp))
            {
                _nlocker.EnterWriteLock();
                if (exActs.ContainsKey(siTimeStamp))
                {
                    if (exFeed.ContainsKey(siTimeStamp))
                    {
                        double feedback = exFeed[siTimeStamp];
                        // Stored feedback is sent together with the new perception, then
                        // discarded.
                        InvokeEvent(new LearningRequestedEventArgs(newSI.TimeStamp, acs, new LearningTuple(siTimeStamp, feedback, newSI)));
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "Agent " + agentName + " received feedback " + exFeed[siTimeStamp] + " for the action chosen based on the sensory information at time stamp " + siTimeStamp);
                        exFeed.Remove(siTimeStamp);
                    }
                    else
                    {
                        // Without stored feedback, NaN is sent as the feedback value alongside the
                        // new perception. The action record is removed in both cases.
                        InvokeEvent(new LearningRequestedEventArgs(newSI.TimeStamp, acs, new LearningTuple(siTimeStamp, double.NaN, newSI)));
                        Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "Agent " + agentName + " is performing learning based on new sensory information (without immediate feedback) for the action chosen based on the sensory information at time stamp " + siTimeStamp);
                    }
                    exActs.Remove(siTimeStamp);
                }
                else
                {
                    InvokeEvent(new LearningRequestedEventArgs(newSI.TimeStamp, acs, new LearningTuple(siTimeStamp, double.NaN, newSI)));
                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "Agent " + agentName + " is performing learning based on new sensory information (without immediate feedback) for the action chosen based on the sensory information at time stamp " + siTimeStamp);
                }
                _nlocker.ExitWriteLock();
            }
            else
                throw new ArgumentException("Performance information for the specified time stamp was not found.");
        }

        /// <summary>
        /// Retrieves the chosen external action for a sensory information time stamp (blocks until action is chosen)
        /// </summary>
        /// <param name="relatedSI">The sensory information to obtain the action for</param>
        /// <returns>The chosen external action</returns>
        public ExternalActionChunk GetChosenExternalAction(SensoryInformation relatedSI)
        {
            // Only the time stamp of the sensory information is used.
            return GetChosenExternalAction(relatedSI.TimeStamp);
        }

        /// <summary>
        /// Retrieves the chosen external action for a sensory information time stamp (blocks until action is chosen)
        /// </summary>
        /// <param name="siTimeStamp">The time stamp of the sensory information require</param>
        /// <returns>The chosen external action</returns>
        public ExternalActionChunk GetChosenExternalAction(long siTimeStamp)
        {
            // Blocks with no time-out until the delivery thread records an action for this time
            // stamp.
            _nlocker.EnterReadLock();
            while (!exActs.ContainsKey(siTimeStamp))
            {
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Waiting for agent " + agentName + " to choose an external action based on the sensory information perceived at time: " + siTimeStamp);
                // The monitor is taken before the read lock is released, so an action recorded
                // after the check cannot be signalled before this caller waits.
                lock (exWaitHandle)
                {
                    _nlocker.ExitReadLock();
                    Monitor.Wait(exWaitHandle);
                }
                _nlocker.EnterReadLock();
            }
            // The action is read while the read lock is still held. The lock is then released,
            // because NotifyChosenActionReceived takes the write lock.
            ExternalActionChunk eac = exActs[siTimeStamp].ChosenAction;
            _nlocker.ExitReadLock();
            // Reading the action also acknowledges it. A later acknowledgement for a record
            // already removed here fails on the dictionary lookup.
            NotifyChosenActionReceived(siTimeStamp);
            return eac;
        }

        /// <summary>
        /// Notifies the agent that the external world received the chosen action
        /// </summary>
        /// <param name="siTimeStamp">The sensory information time stamp related to the action</param>
        public void NotifyChosenActionReceived(long siTimeStamp)
        {
            // The record must exist, or the indexer throws. Records of actions that expect new
            // input stay for the learning step at the next perception.
            _nlocker.EnterWriteLock();
            if (!exActs[siTimeStamp].ExpectsNewInput) {
                exActs.Remove(siTimeStamp);
            }
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + " was notified that the external action (chosen based on the sensory information at time stamp " + siTimeStamp + ") was received by the external world");
            _nlocker.ExitWriteLock();
        }

        /// <summary>
        /// Notifies the agent that the external world received the chosen action
        /// </summary>
        /// <param name="relatedSI">The sensory information the action was chosen for</param>
        public void NotifyChosenActionReceived(SensoryInformation relatedSI)
        {
            NotifyChosenActionReceived(relatedSI.TimeStamp);
        }

        /// <summary>
        /// Commits an internal to the agent & removes it from the world while it is in the initializing state for that agent
        /// </summary>
        /// <param name="agentInternal">The internal to commit</param>
        public void Commit(ICommitable agentInternal)
        {
            // Only internals waiting in initializing can be committed. The stored container picks
            // the subsystem and decides which cast must succeed.
            if (!initializing.ContainsKey(agentInternal))
                throw new ArgumentException("The specified agent internal is not associated with this agent.");
            switch (initializing[agentInternal])
            {
                case InternalContainers.DRIVES:
                    ms.CommitDrive((Drive)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the bottom level of the MS");
                    break;
                case InternalContainers.ACTION_RULES:
                    acs.CommitActionRule((ActionRule)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the top level of the ACS");
                    break;
                case InternalContainers.IMPLICIT_DECISION_NETWORKS:
                    acs.CommitImplicitDecisionNetwork((ImplicitComponent)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the bottom level of the ACS");
                    break;
                case InternalContainers.ASSOCIATIVE_RULES:
                    nacs.CommitAssociativeRule((AssociativeRule)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the top level of the NACS");
                    break;
                case InternalContainers.ASSOCIATIVE_MEMORY_NETWORKS:
                    nacs.CommitAssociativeMemoryNetwork((ImplicitComponent)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the bottom level of the NACS");
                    break;
                case InternalContainers.ASSOCIATIVE_EPISODIC_MEMORY_NETWORKS:
                    nacs.CommitAssociativeEpisodicMemoryNetwork((ImplicitComponent)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the bottom level of episodic memory");
                    break;
                case InternalContainers.META_COGNITIVE_MODULES:
                    mcs.CommitModule((MetaCognitiveModule)agentInternal);
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was committed to agent " + agentName + " in the MCS");
                    break;
            }
            // After the subsystem accepts the internal, it joins the mesh and its meta info is
            // registered with the world. Only then is it removed from initializing and told to
            // commit itself.
            InitializePublisherSubscriber(agentInternal);
            if (agentInternal is IDefinesAgentMetaInfo)
            {
                World.RegisterAgentMetaInfo(wID, InternalWorldObjectContainers.META_INFO, ((IDefinesAgentMetaInfo)agentInternal).MetaInfo);
            }
            initializing.Remove(agentInternal);
            agentInternal.Commit();
        }

        /// <summary>
        /// Retracts an internal so that it is only in the initializing state
        /// </summary>
        /// <param name="agentInternal">The internal to retract</param>
        /// <param name="container">The internal container the internal should initially be retracted from</param>
        public void Retract(ICommitable agentInternal, InternalContainers container)
        {
            // Requires the right type and a successful retraction from the subsystem, otherwise it
            // throws before the mesh or initializing are touched.
            switch (container)
            {
                case InternalContainers.DRIVES:
                    if (!(agentInternal is Drive) || !ms.RetractDrive((Drive)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type Drive or could not be found in the bottom level of the MS");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the bottom level of the MS");
                    break;
                case InternalContainers.ACTION_RULES:
                    if (!(agentInternal is ActionRule) || !acs.RetractActionRule((ActionRule)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type ActionRule or could not be found in the top level of the ACS");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the top level of the ACS");
                    break;
                case InternalContainers.IMPLICIT_DECISION_NETWORKS:
                    if (!(agentInternal is ImplicitComponent) || !acs.RetractImplicitDecisionNetwork((ImplicitComponent)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type ImplicitComponent or could not be found in the bottom level of the ACS");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the bottom level of the ACS");
                    break;
                case InternalContainers.ASSOCIATIVE_RULES:
                    if (!(agentInternal is AssociativeRule) || !nacs.RetractAssociativeRule((AssociativeRule)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type AssociativeRule or could not be found in the top level of the NACS");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the top level of the NACS");
                    break;
                case InternalContainers.ASSOCIATIVE_MEMORY_NETWORKS:
                    if (!(agentInternal is ImplicitComponent) || !nacs.RetractAssociativeMemoryNetwork((ImplicitComponent)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type ImplicitComponent or could not be found in the bottom level of the NACS");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the bottom level of the NACS");
                    break;
                case InternalContainers.ASSOCIATIVE_EPISODIC_MEMORY_NETWORKS:
                    if (!(agentInternal is ImplicitComponent) || !nacs.RetractAssociativeEpisodicMemoryNetwork((ImplicitComponent)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type ImplicitComponent or could not be found in the bottom level of episodic memory");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the bottom level of episodic memory");
                    break;
                case InternalContainers.META_COGNITIVE_MODULES:
                    if (!(agentInternal is MetaCognitiveModule) || !mcs.RetractModule((MetaCognitiveModule)agentInternal))
                        throw new ArgumentException("The specified internal item is not of type MetaCognitiveModule or could not be found in the bottom level of the MCS");
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was retracted in agent " + agentName + " from the MCS");
                    break;
            }
            // The internal leaves the mesh and is told to retract before it is queued again.
            RemovePublisherSubscriber(agentInternal);
            agentInternal.Retract();
            // Dictionary.Add throws if the internal is already waiting in initializing.
            initializing.Add(agentInternal, container);
            if (agentInternal is IDefinesAgentMetaInfo)
            {
                World.UnregisterAgentMetaInfo(wID, InternalWorldObjectContainers.META_INFO, ((IDefinesAgentMetaInfo)agentInternal).MetaInfo);
            }
        }

        /// <summary>
        /// Completely removes a commitable from the world & the current agent 
        /// </summary>
        /// <param name="agentInternal">The internal to commit</param>
        /// <returns>Whether it is successfully removed or not</returns>
        public bool Remove(ICommitable agentInternal)
        {
            // Only uncommitted internals can be removed, so a committed one must be retracted
            // first.
            if (!initializing.ContainsKey(agentInternal))
                throw new ArgumentException("The specified agent internal is not in the initializing state or is not associated with this agent.");
            // Metacognitive modules are told to die before they are dropped; other internals are
            // only dropped.
            if (agentInternal is MetaCognitiveModule)
                ((MetaCognitiveModule)agentInternal).Die();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The " + agentInternal.GetType().Name + " was removed from the agent " + agentName);
            return initializing.Remove(agentInternal);
        }

        /// <summary>
        /// Returns whether the any object equals this agent
        /// </summary>
        /// <param name="a">The other object</param>
        /// <returns>Whether this agent is equal to the other agent</returns>
        public override bool Equals(object a)
        {
            // Any object that is not an Agent is unequal.
            if (a is Agent)
                return Equals((Agent)a);
            else
                return false;
        }

        /// <summary>
        /// Returns whether this agent equals the other agent
        /// </summary>
        /// <param name="a">The other agent</param>
        /// <returns>Whether this agent is equal to the other agent</returns>
        public bool Equals(Agent a)
        {
            if (a == null)
                return false;
            // Equality needs both the name and the world ID to match. The hash uses only the ID,
            // so equal agents hash alike.
            return this.agentName.Equals(a.agentName) && this.wID.Equals(a.wID);
        }

        /// <summary>
        /// Returns the hash code of the agent's WorldID
        /// </summary>
        /// <returns>The hash code of the agent</returns>
        public override int GetHashCode()
        {
            // Two agents with the same ID but different names hash alike yet compare unequal.
            return this.wID.GetHashCode();
        }

        /// <summary>
        /// Returns the string representing the agent
        /// </summary>
        /// <returns>The agent's name</returns>
        public override string ToString()
        {
            return "Agent Name: " + agentName;
        }

        /// <summary>
        /// Returns the string representing the agent
        /// </summary>
        /// <returns>The agent's name</returns>
        public string ToString(string indent)
        {
            return indent + ToString();
        }

        /// <summary>
        /// Given a particular time stamp from a sensory information object, returns the response time (in realtime)
        /// </summary>
        /// <param name="siTimeStamp">The input time stamp</param>
        /// <returns>The response time</returns>
        public long GetResponseTime(long siTimeStamp)
        {
            // Puts the ACS decision time for this particular input, with the second argument true,
            // between the two fixed times. Example: 200 + 350 + 500 = 1050 msecs.
            return (Parameters.PERCEPTION_TIME + acs.GetDecisionTime(siTimeStamp, true) + Parameters.ACTUATION_TIME);
        }

        /// <summary>
        /// Given a particular sensory information, returns the response time (in realtime)
        /// </summary>
        /// <param name="relatedSI">The input sensory information</param>
        /// <returns>The response time</returns>
        public long GetResponseTime(SensoryInformation relatedSI)
        {
            return GetResponseTime(relatedSI.TimeStamp);
        }

        /// <summary>
        /// Throws KeyNotFoundException when no wall-clock time is recorded, which is the case when
        /// IN_REAL_TIME was off at perception or the delivery thread has already removed the entry.
        /// </summary>
        internal DateTime GetRealTimeStamp(long timeStamp) { _misclocker.EnterReadLock(); try { return realTS[timeStamp]; } finally { _misclocker.ExitReadLock(); } }

        /// <summary>
        /// Ends an agent episode
        /// </summary>
        public void EndEpisode(long sTimeStamp, long eTimeStamp)
        {
            // Only the ACS and each metacognitive module are told, using the end time stamp. The
            // start time stamp appears only in the trace.
            acs.EndEpisode(eTimeStamp);
            foreach (MetaCognitiveModule s in mcs.Modules)
                s.EndEpisode(eTimeStamp);
            Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "The episode (starting at " + sTimeStamp + " and ending at " + eTimeStamp + ") was ended for agent " + agentName);
        }

        /// <summary>
        /// Kills all the threads associated with the agent (used by World)
        /// </summary>
        public void Die()
        {
            // dying is set first under the write lock, so StartDAThreads and StartPThreads cannot
            // start new threads during shutdown. The subsystems stop before the agent's own
            // threads.
            _alocker.EnterWriteLock();
            dying = true;
            _alocker.ExitWriteLock();
            ms.Die();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s MS is dead");
            foreach (MetaCognitiveModule mc in mcs.Modules)
                mc.Die();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s MCS is dead");
            nacs.Die();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s NACS is dead");
            acs.Die();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "Agent " + agentName + "'s ACS is dead");
            // Delivery threads are stopped before the perception thread.
            KillDAThreads();
            KillPThreads();
            Trace.WriteLineIf(World.LoggingSwitch.TraceWarning, "Agent " + agentName + " is dead");
        }

        private void StartDAThreads()
        {
            // Runs only when not dying and not already started. It recreates every queue, lock and
            // handle, so no state carries over from earlier threads. The flag is set before the
            // threads start, so their loops run.
            _alocker.EnterWriteLock();
            if (!dying && daThread == null)
            {
                daQueue = new Queue<ExternalActionRecommendedEventArgs>();
                da_hold = new SortedDictionary<long, ExternalActionRecommendedEventArgs>();
                _daqlocker = new ReaderWriterLockSlim();
                _dahlocker = new ReaderWriterLockSlim();
                daWaitHandle = new AutoResetEvent(false);
                daQueueHandle = new AutoResetEvent(false);
                daReadyHandle = new AutoResetEvent(false);
                alive_da = true;
                daThread = new Thread(DeliverExternalAction);
                daThread.Start();
                daQueueThread = new Thread(DeliverExternalActionQueuing);
                daQueueThread.Start();
            }
            _alocker.ExitWriteLock();
        }

        private void KillDAThreads()
        {
            if (daThread != null)
            {
                _alocker.EnterWriteLock();
                // The flag is cleared before the queues are emptied, so a woken thread exits
                // instead of taking new work.
                alive_da = false;
                _alocker.ExitWriteLock();
                _daqlocker.EnterWriteLock();
                daQueue.Clear();
                _daqlocker.ExitWriteLock();
                _dahlocker.EnterWriteLock();
                da_hold.Clear();
                _dahlocker.ExitWriteLock();
                // Keeps setting all three handles until both threads have ended, since either
                // thread may be waiting on any of them at that moment.
                while (daThread.IsAlive || daQueueThread.IsAlive)
                {
                    daQueueHandle.Set();
                    daWaitHandle.Set();
                    daReadyHandle.Set();
                }
                // The structures are dropped only after both threads have ended, so no loop can
                // touch them afterwards. A later StartDAThreads builds new ones.
                _daqlocker.EnterWriteLock();
                daQueue = null;
                _daqlocker.ExitWriteLock();
                _dahlocker.EnterWriteLock();
                da_hold = null;
                _dahlocker.ExitWriteLock();
                daThread = null;
                daQueueThread = null;
                daQueueHandle = null;
                daWaitHandle = null;
                daReadyHandle = null;
                _daqlocker = null;
                _dahlocker = null;
            }
        }

        private void StartPThreads()
        {
            _alocker.EnterWriteLock();
            // Runs under the same conditions as StartDAThreads and recreates the held perceptions,
            // pending modifications, gates, lock and handle.
            if (!dying && pThread == null)
            {
                p_hold = new SortedDictionary<long, SensoryInformation>();
                p_mods = new Dictionary<long, List<ActivationCollection>>();
                _phlocker = new ReaderWriterLockSlim();
                pWaitHandle = new AutoResetEvent(false);
                pHoldHandle = new Dictionary<long, ManualResetEventSlim>();
                alive_p = true;
                pThread = new Thread(DoPerception);
                pThread.Start();
            }
            _alocker.ExitWriteLock();
        }
        private void KillPThreads()
        {
            if (pThread != null)
            {
                // Clearing the flag first makes every woken waiter leave instead of working.
                _alocker.EnterWriteLock();
                alive_p = false;
                _alocker.ExitWriteLock();
                _phlocker.EnterWriteLock();
                p_hold.Clear();
                p_mods.Clear();
                // Every gate is opened, so modification handlers blocked in
                // Agent_OnPerceivedSensoryInformationModified wake, find alive_p false and return.
                foreach (ManualResetEventSlim m in pHoldHandle.Values)
                    m.Set();
                pHoldHandle.Clear();
                _phlocker.ExitWriteLock();
                // Keeps signalling until the perception thread has seen the cleared flag and left
                // its loop.
                while (pThread.IsAlive)
                {
                    pWaitHandle.Set();
                }
                _phlocker.EnterWriteLock();
                p_hold = null;
                p_mods = null;
                _phlocker.ExitWriteLock();
                pThread = null;
                pWaitHandle = null;
                pHoldHandle = null;
                _phlocker = null;
            }
        }

        [OnSerializing]
        private void PrepareSerialization(StreamingContext sc)
        {
            // The read lock is held from the start of serialization until OnSerialized, so the
            // worker threads cannot write lastPerc, aveRT or exActCount while the agent is
            // written.
            _misclocker.EnterReadLock();
        }

        [OnSerialized]
        private void CompleteSerialization(StreamingContext sc)
        {
            // Releases the lock taken in PrepareSerialization.
            _misclocker.ExitReadLock();
        }

        [OnDeserialized]
        private void FinishDeserialization(StreamingContext sc)
        {
            // Runs after this object's data members are restored and adds the agent to the world.
            World.Add(this);
        }

        internal void CompleteDeserialization()
        {
            // The data contract serializer does not run constructors or field initializers, so
            // every lock, map, handle and thread that is not serialized is rebuilt here.
            _alocker = new ReaderWriterLockSlim();
            _misclocker = new ReaderWriterLockSlim();
            dying = false;
            pubs = new HashSet<IPublishes>();
            WaitPublishers = new Dictionary<TimedEventArgs.Timings, Dictionary<IPublishes, WaitPublisherTuple>>();
            _wlocker = new ReaderWriterLockSlim();
            WaitPublishers.Add(TimedEventArgs.Timings.PERCEPTION, new Dictionary<IPublishes, WaitPublisherTuple>());
            WaitPublishers[TimedEventArgs.Timings.PERCEPTION].Add(this, new WaitPublisherTuple());
            WaitPublishers[TimedEventArgs.Timings.PERCEPTION][this].AddContinuousWaitPublisherCounter();
            // The thread sets are started here because a restored agent has none.
            StartDAThreads();
            StartPThreads();
            exActs = new Dictionary<long, NewExternalActionChosenEventArgs>();
            exFeed = new Dictionary<long, double>();
            realTS = new Dictionary<long, DateTime>();
            exWaitHandle = new object();
            _nlocker = new ReaderWriterLockSlim();
            // Each subsystem restores its own state before it rejoins the mesh, and the agent
            // rejoins last.
            ms.CompleteDeserialization();
            InitializePublisherSubscriber(ms);
            acs.CompleteDeserialization();
            InitializePublisherSubscriber(acs);
            nacs.CompleteDeserialization();
            InitializePublisherSubscriber(nacs);
            foreach (MetaCognitiveModule mc in mcs.Modules)
                mc.CompleteDeserialization();
            InitializePublisherSubscriber(this);
        }

        /// <summary>
        /// A data member backed by the static field. Every serialized agent carries the global
        /// parameters, and deserializing any agent replaces them for all agents in the process.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private AgentParameters GlobalParametersSerialization { get { return g_p; } set { g_p = value; } }

        /// <summary>
        /// Represents the global parameters associated with all agents
        /// </summary>
        public static AgentParameters GlobalParameters { get { return g_p; } }

        /// <summary>
        /// Represents the agent's ACS
        /// </summary>
        public ActionCenteredSubsystem ACS { get { return acs; } }

        /// <summary>
        /// Represents the agent's NACS
        /// </summary>
        public NonActionCenteredSubsystem NACS { get { return nacs; } }

        /// <summary>
        /// Represents the agent's MS
        /// </summary>
        public MotivationalSubsystem MS { get { return ms; } }

        /// <summary>
        /// Represents the agent's MCS
        /// </summary>
        public MetaCognitiveSubsystem MCS { get { return mcs; } }

        /// <summary>
        /// Represents a globally unique identifier for an agent
        /// </summary>
        public Guid WorldID { get { return wID; } }

        /// <summary>
        /// Represents the agent's name (i.e., ID).  Note that this need not be unique
        /// </summary>
        public IComparable Name { get { return agentName; } }

        /// <summary>
        /// Represents the agent's current goal
        /// </summary>
        public GoalChunk CurrentGoal
        {
            get
            {
                GoalChunkTuple cg = ms.GS.CurrentGoal;
                // Returns null when the goal structure's current tuple has no chunk.
                return cg.CHUNK == null ? null : ms.GS.CurrentGoal.CHUNK;
            }
        }

        /// <summary>
        /// Represents the agent as a DimensionValuePair
        /// </summary>
        public DimensionValuePair AsDimensionValuePair {
            get { return dvRep; }
        }

        /// <summary>
        /// Represents the agent as DeclarativeChunk
        /// </summary>
        public DeclarativeChunk AsDeclarativeChunk {
            get { return chRep; }
        }

        /// <summary>
        /// Represents whether the agent's daemons are alive
        /// </summary>
        public bool IsAlive {
            get
            {
                _alocker.EnterReadLock();
                // True only while both the perception and delivery flags are set.
                bool isAlive = alive_da && alive_p;
                _alocker.ExitReadLock();
                return isAlive;
            }
        }

        /// <summary>
        /// Returns 0 before the first perception is accepted, the same fallback the goal and
        /// working-memory requests use.
        /// </summary>
        internal long LastPerceptionAt { get { _misclocker.EnterReadLock(); long ret = lastPerc == null ? 0 : lastPerc.TimeStamp; _misclocker.ExitReadLock(); return ret; } }

        internal SensoryInformation LastPerception { get { _misclocker.EnterReadLock(); SensoryInformation ret = lastPerc; _misclocker.ExitReadLock(); return ret; } }

        /// <summary>
        /// Represents the average response time
        /// </summary>
        public long AverageResponseTime { get { _misclocker.EnterReadLock(); long ret = aveRT; _misclocker.ExitReadLock(); return ret; } }

        /// <summary>
        /// Represents the agent's parameters
        /// </summary>
        public AgentParameters Parameters { get { return l_p; } }


        /// <summary>
        /// Each access wraps the private handler in a new delegate. Delegates compare equal by
        /// target and method, so a handler added through one instance can be removed through
        /// another.
        /// </summary>
        EventHandler<ParameterChangeRequestedEventArgs> ISubscribes<ParameterChangeRequestedEventArgs>.OnEventHandler { get { return new EventHandler<ParameterChangeRequestedEventArgs>(Agent_OnParameterChangeRequested); } }
        EventHandler<ExternalActionRecommendedEventArgs> ISubscribes<ExternalActionRecommendedEventArgs>.OnEventHandler { get { return new EventHandler<ExternalActionRecommendedEventArgs>(Agent_OnExternalActionRecommended); } }
        EventHandler<PerceivedSensoryInformationModifiedEventArgs> ISubscribes<PerceivedSensoryInformationModifiedEventArgs>.OnEventHandler { get { return new EventHandler<PerceivedSensoryInformationModifiedEventArgs>(Agent_OnPerceivedSensoryInformationModified); } }
        EventHandler<TimingHoldRequestedEventArgs> ISubscribes<TimingHoldRequestedEventArgs>.OnEventHandler { get { return new EventHandler<TimingHoldRequestedEventArgs>(Agent_OnTimingHoldRequest); } }

        /// <summary>
        /// Publishers and subscribers in the mesh call these to subscribe and unsubscribe, and to
        /// pass timing specifications and publisher announcements.
        /// </summary>
        EventHandler<SubscribeRequestedEventArgs> IPublishes.SubscribeRequestedEventHandler { get { return new EventHandler<SubscribeRequestedEventArgs>(Agent_OnSubscribeRequested); } }
        EventHandler<UnsubscribeRequestedEventArgs> IPublishes.UnsubscribeRequestedEventHandler { get { return new EventHandler<UnsubscribeRequestedEventArgs>(Agent_OnUnsubscribeRequested); } }
        EventHandler<PublicationTimingsSpecifiedEventArgs> ISubscribes.PublicationTimingsSpecifiedEventHandler { get { return new EventHandler<PublicationTimingsSpecifiedEventArgs>(Agent_OnPublicationTimingSpecified); } }
        EventHandler<PublisherAvailableEventArgs> ISubscribes.PublisherAvailableEventHandler { get { return new EventHandler<PublisherAvailableEventArgs>(Agent_OnPublisherAvailable); } }
        EventHandler<PublisherRemovedEventArgs> ISubscribes.PublisherRemovedEventHandler { get { return new EventHandler<PublisherRemovedEventArgs>(Agent_OnPublisherRemoved); } }

        static Agent()
        {
            // Creates the global instance before any agent can copy it. Because it is global, it
            // subscribes itself to the broadcast event.
            g_p = new AgentParameters(null, isGlobal: true);
        }
    }
}
