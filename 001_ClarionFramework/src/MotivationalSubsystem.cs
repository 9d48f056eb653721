/*
 * Keeps an agent's drives and goal structure in step with its perceptions. Each perception updates
 * every drive, hands the resulting strengths to the agent's goal selection modules and applies the
 * updates they choose. Goal update requests from other publishers are applied directly. Every goal
 * change happens under a write lock that others reach through GSLocker, and once the lock is
 * released a GoalStructureUpdatedEventArgs is published. The subscriber half asks any publisher of
 * perceptions or update requests to send both kinds of event. The publisher half adds or removes
 * GoalStructureUpdate handlers as subscribers ask.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// The agent's motivational subsystem: its drives and its goal structure. It updates the
    /// drives with each perception and applies the goal updates that are requested of it.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class MotivationalSubsystem : ISubscribes<SensoryInformationPerceivedEventArgs>, ISubscribes<GoalStructureUpdateRequestedEventArgs>, ISubscribes, IPublishes<GoalStructureUpdatedEventArgs>, IPublishes
    {
        /// <summary>
        /// The food drive's factory uses UNSPECIFIED in its parameters as the sign to fill in the
        /// system it was given, which defaults to APPROACH.
        /// </summary>
        public enum DriveSystemSpecifications { UNSPECIFIED, APPROACH, AVOIDANCE, BOTH }

        /// <summary>
        /// LIST: every goal in the structure is perceived; STACK: only the current goal is.
        /// </summary>
        public enum GoalStructureBehaviorOptions { LIST, STACK }

        /// <summary>
        /// AllSet: setting a goal keeps the others; OnlyChoseOne: setting a goal removes the others.
        /// </summary>
        public enum CurrentGoalActivationOptions { AllSet, OnlyChoseOne }

        /// <summary>
        /// Defaults are LIST and AllSet; the copy constructor carries over both options.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class MotivationalSubsystemParameters
        {
            public MotivationalSubsystemParameters()
            {
                GOAL_STRUCTURE_BEHAVIOR_OPTION = GoalStructureBehaviorOptions.LIST;
                CURRENT_GOAL_ACTIVATION_OPTION = CurrentGoalActivationOptions.AllSet;
            }

            public MotivationalSubsystemParameters(MotivationalSubsystemParameters p)
            {
                GOAL_STRUCTURE_BEHAVIOR_OPTION = p.GOAL_STRUCTURE_BEHAVIOR_OPTION;
                CURRENT_GOAL_ACTIVATION_OPTION = p.CURRENT_GOAL_ACTIVATION_OPTION;
            }

            [DataMember]
            public GoalStructureBehaviorOptions GOAL_STRUCTURE_BEHAVIOR_OPTION { get; set; }

            [DataMember]
            public CurrentGoalActivationOptions CURRENT_GOAL_ACTIVATION_OPTION { get; set; }
        }

        /// <summary>
        /// Subsystems built without parameters copy these global ones when they are constructed, so
        /// later changes here do not reach them.
        /// </summary>
        private static MotivationalSubsystemParameters g_p = new MotivationalSubsystemParameters();

        [DataMember(Name = "AgentID")]
        private readonly Guid aID;
        /// <summary>
        /// GoalStructure is given this same instance, so changing CURRENT_GOAL_ACTIVATION_OPTION
        /// through Parameters later changes how SET behaves in gs.
        /// </summary>
        [DataMember(Name = "LocalParameters")]
        private readonly MotivationalSubsystemParameters l_p;
        [DataMember(Name = "GoalStructure")]
        private readonly GoalStructure gs;
        [DataMember(Name = "Drives")]
        private readonly List<Drive> drives = new List<Drive>();
        /// <summary>
        /// This lock is neither a data member nor readonly, because CompleteDeserialization builds
        /// a fresh one: data contract deserialization runs no field initializers.
        /// </summary>
        private ReaderWriterLockSlim _gslocker = new ReaderWriterLockSlim();
        /// <summary>
        /// Makes perceptions be handled one at a time; goal update requests do not take it.
        /// </summary>
        private readonly object perceptionLock = new object();
        /// <summary>
        /// Once cleared by Die, both perceptions and update requests are ignored until
        /// CompleteDeserialization sets it again.
        /// </summary>
        private bool alive = true;

        /// <summary>
        /// Handlers are added and removed only through the subscribe and unsubscribe request
        /// handlers below.
        /// </summary>
        private event EventHandler<GoalStructureUpdatedEventArgs> GoalStructureUpdate;

        internal MotivationalSubsystem(Guid agentID, MotivationalSubsystemParameters pars)
        {
            aID = agentID;
            // A copy, so the caller's parameter object and the globals stay independent of this
            // subsystem.
            l_p = new MotivationalSubsystemParameters(pars ?? g_p);
            gs = new GoalStructure(l_p);
        }

        public static MotivationalSubsystemParameters GlobalParameters { get { return g_p; } }

        public MotivationalSubsystemParameters Parameters { get { return l_p; } }

        public GoalStructure GS { get { return gs; } }

        internal ReaderWriterLockSlim GSLocker { get { return _gslocker; } }

        /// <summary>
        /// Returns a snapshot, so the perception handler can iterate it while drives are committed
        /// or retracted.
        /// </summary>
        public IEnumerable<Drive> Drives { get { lock (drives) return drives.ToList(); } }

        internal void CommitDrive(Drive d)
        {
            lock (drives)
                drives.Add(d);
        }

        internal bool RetractDrive(Drive d)
        {
            lock (drives)
                return drives.Remove(d);
        }

        internal void FlushInternals(Agent a)
        {
            lock (drives)
            {
                // Each drive is unhooked from the agent's publisher and subscriber wiring before
                // the list is emptied.
                foreach (Drive d in drives)
                    a.RemovePublisherSubscriber(d);
                drives.Clear();
            }
        }

        internal void CompleteDeserialization()
        {
            _gslocker = new ReaderWriterLockSlim();
            alive = true;
        }

        internal void Die()
        {
            alive = false;
        }

        /// <summary>
        /// Updates each drive's deficit and strength from the perception; then each goal
        /// selection module of the agent chooses from the drive strengths, and its goal update is
        /// applied, at the agent's MAX_ACTIVATION. One perception is handled at a time.
        /// </summary>
        private void MotivationalSubsystem_OnSensoryInformationPerceived(object sender, SensoryInformationPerceivedEventArgs e)
        {
            // The agent is looked up before the lock is taken; if it is missing, the perception is
            // dropped.
            Agent a = World.GetAgent(aID);
            lock (perceptionLock)
            {
                if (!alive || a == null)
                    return;
                // The value each drive's Update returns is stored under that drive's strength
                // pair. Drive equations and goal selection equations read their inputs under these
                // pairs.
                ActivationCollection strengths = new ActivationCollection();
                foreach (Drive d in Drives)
                    strengths.Add(d.GetDriveStrength(), d.Update(e.SensoryInformation));
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The MS (in agent " + Agent.TryGetName(aID) + ") updated its drives for time: " + e.TimeStamp);
                // Modules choose one after another from the same strengths, and each chosen update
                // is applied at once. A later module's actions therefore act on the goals as an
                // earlier module left them.
                foreach (GoalSelectionModule m in a.MCS.Modules.OfType<GoalSelectionModule>())
                {
                    GoalStructureUpdateActionChunk u = m.ChooseGoalUpdate(strengths);
                    // Only pairs whose dimension is a RecognizedActions become actions; the value
                    // must hold a goal's Guid, or the cast throws. For example, a chunk with the
                    // pair (SET, g) under MAX_ACTIVATION 1 sets g at activation 1 for this time
                    // stamp. The Select is lazy, so it runs inside the write lock.
                    if (u != null)
                        UpdateGoalStructure(e.TimeStamp, u.Where(dv => dv.Dimension is GoalStructure.RecognizedActions).Select(dv =>
                            new Tuple<GoalStructure.RecognizedActions, Guid, double>((GoalStructure.RecognizedActions)dv.Dimension, (Guid)dv.Value.AsIComparable, a.Parameters.MAX_ACTIVATION)));
                }
            }
        }

        /// <summary>
        /// These updates skip perceptionLock and can fall between two modules' updates in a
        /// perception. The write lock still keeps each batch whole.
        /// </summary>
        private void MotivationalSubsystem_OnGoalStructureUpdateRequested(object sender, GoalStructureUpdateRequestedEventArgs e)
        {
            if (alive)
                UpdateGoalStructure(e.TimeStamp, e.Actions);
        }

        /// <summary>
        /// Applies the goal updates in order and publishes the updated goal structure.
        /// </summary>
        private void UpdateGoalStructure(long timeStamp, IEnumerable<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions)
        {
            // All actions of a batch are applied under one write lock, so a reader holding a read
            // lock through GSLocker sees the goals from before or after the whole batch.
            _gslocker.EnterWriteLock();
            // Order matters. For example, with AllSet, [SET_RESET g1, SET g2] leaves g1 then g2,
            // and g2 is current; [SET g2, SET_RESET g1] leaves only g1.
            foreach (Tuple<GoalStructure.RecognizedActions, Guid, double> a in actions)
                gs.Update(a.Item1, a.Item2, a.Item3, timeStamp);
            _gslocker.ExitWriteLock();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The MS (in agent " + Agent.TryGetName(aID) + ") updated its goal structure at time: " + timeStamp);
            // The handler list is copied before the null check so an unsubscribe in between cannot
            // leave a null to call. It is raised after the write lock is released, so handlers can
            // take a read lock.
            EventHandler<GoalStructureUpdatedEventArgs> temp = GoalStructureUpdate;
            if (temp != null)
                temp(this, new GoalStructureUpdatedEventArgs(timeStamp));
        }

        private void MotivationalSubsystem_OnSubscribeRequested(object sender, SubscribeRequestedEventArgs e)
        {
            // IsAssignableFrom also matches types derived from GoalStructureUpdatedEventArgs. A
            // sender that asks for them must implement ISubscribes<GoalStructureUpdatedEventArgs>,
            // or the cast throws.
            if (e.SubscribeRequests.Any(t => typeof(GoalStructureUpdatedEventArgs).IsAssignableFrom(t)))
                GoalStructureUpdate += ((ISubscribes<GoalStructureUpdatedEventArgs>)sender).OnEventHandler;
        }

        /// <summary>
        /// Removal works even though each OnEventHandler getter builds a new delegate, because
        /// delegates with the same target and method compare equal.
        /// </summary>
        private void MotivationalSubsystem_OnUnsubscribeRequested(object sender, UnsubscribeRequestedEventArgs e)
        {
            if (e.UnsubscribeRequests.Any(t => typeof(GoalStructureUpdatedEventArgs).IsAssignableFrom(t)))
                GoalStructureUpdate -= ((ISubscribes<GoalStructureUpdatedEventArgs>)sender).OnEventHandler;
        }

        /// <summary>
        /// The subsystem holds none of its work for its publishers, so their timings ask nothing
        /// of it.
        /// </summary>
        private void MotivationalSubsystem_OnPublicationTimingSpecified(object sender, PublicationTimingsSpecifiedEventArgs e) { }

        /// <summary>
        /// A publisher of either event type is asked for both, even if it publishes only one of
        /// them.
        /// </summary>
        private void MotivationalSubsystem_OnPublisherAvailable(object sender, PublisherAvailableEventArgs e)
        {
            if (sender is IPublishes<SensoryInformationPerceivedEventArgs> || sender is IPublishes<GoalStructureUpdateRequestedEventArgs>)
                ((IPublishes)sender).SubscribeRequestedEventHandler(this, new SubscribeRequestedEventArgs(typeof(SensoryInformationPerceivedEventArgs), typeof(GoalStructureUpdateRequestedEventArgs)));
        }

        private void MotivationalSubsystem_OnPublisherRemoved(object sender, PublisherRemovedEventArgs e)
        {
            if (sender is IPublishes<SensoryInformationPerceivedEventArgs> || sender is IPublishes<GoalStructureUpdateRequestedEventArgs>)
                ((IPublishes)sender).UnsubscribeRequestedEventHandler(this, new UnsubscribeRequestedEventArgs(typeof(SensoryInformationPerceivedEventArgs), typeof(GoalStructureUpdateRequestedEventArgs)));
        }

        /// <summary>
        /// Every getter here wraps a private handler in a new delegate on each call.
        /// </summary>
        EventHandler<SensoryInformationPerceivedEventArgs> ISubscribes<SensoryInformationPerceivedEventArgs>.OnEventHandler { get { return new EventHandler<SensoryInformationPerceivedEventArgs>(MotivationalSubsystem_OnSensoryInformationPerceived); } }
        EventHandler<GoalStructureUpdateRequestedEventArgs> ISubscribes<GoalStructureUpdateRequestedEventArgs>.OnEventHandler { get { return new EventHandler<GoalStructureUpdateRequestedEventArgs>(MotivationalSubsystem_OnGoalStructureUpdateRequested); } }
        EventHandler<PublicationTimingsSpecifiedEventArgs> ISubscribes.PublicationTimingsSpecifiedEventHandler { get { return new EventHandler<PublicationTimingsSpecifiedEventArgs>(MotivationalSubsystem_OnPublicationTimingSpecified); } }
        EventHandler<PublisherAvailableEventArgs> ISubscribes.PublisherAvailableEventHandler { get { return new EventHandler<PublisherAvailableEventArgs>(MotivationalSubsystem_OnPublisherAvailable); } }
        EventHandler<PublisherRemovedEventArgs> ISubscribes.PublisherRemovedEventHandler { get { return new EventHandler<PublisherRemovedEventArgs>(MotivationalSubsystem_OnPublisherRemoved); } }
        EventHandler<SubscribeRequestedEventArgs> IPublishes.SubscribeRequestedEventHandler { get { return new EventHandler<SubscribeRequestedEventArgs>(MotivationalSubsystem_OnSubscribeRequested); } }
        EventHandler<UnsubscribeRequestedEventArgs> IPublishes.UnsubscribeRequestedEventHandler { get { return new EventHandler<UnsubscribeRequestedEventArgs>(MotivationalSubsystem_OnUnsubscribeRequested); } }
    }
}
