/*
 * Keeps the subsystem's rule and network stores, its locks and its timing holds. It starts and
 * stops the worker threads that choose actions, learn, delete rules and publish action potentials.
 * Each worker holds the read side of _alocker while it works and lets go only while it waits on a
 * handle, so a kill can take the write side, clear the worker's alive flag and then keep
 * signalling until the thread ends. Incoming inputs and learning requests are parked by time stamp
 * until every publisher holding that timing lets go. Release then merges held working-memory
 * changes into the parked inputs and queues them for the workers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Clarion.Framework.Core;
using Clarion.Framework.Core.Emotion;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    public sealed partial class ActionCenteredSubsystem
    {
        #region Containers, locks and publication channels

        /// <summary>
        /// Shared default parameters, the only instance built with the global flag; a subsystem
        /// built with null parameters starts from these.
        /// </summary>
        private static ActionCenteredSubsystemParameters g_p = new ActionCenteredSubsystemParameters(true);

        /// <summary>
        /// Rule stores by kind, guarded by _rlocker together with mas; FlushInternals and
        /// Initialize replace them with empty ones.
        /// </summary>
        private RuleCollection<RefineableActionRule> rers;
        private RuleCollection<IRLRule> irls;
        private RuleCollection<FixedRule> frs;
        /// <summary>
        /// Implicit components, guarded by _idnlocker.
        /// </summary>
        private ImplicitComponentCollection idns;
        /// <summary>
        /// The match-all rule of each action that has refineable rules; refinement measures
        /// information gain against it.
        /// </summary>
        private Dictionary<Guid, RefineableActionRule> mas;
        /// <summary>
        /// Set to RefineableActionRule.Factory in Initialize. ExtractRule and the match-all step of
        /// CommitActionRule cast what it builds to RefineableActionRule, so it must produce that
        /// type.
        /// </summary>
        private IRuleFactory<ActionRule> extractFactory;
        /// <summary>
        /// Extra factory arguments that ExtractRule appends after the action chunk and the optional
        /// eligibility checker; null adds none.
        /// </summary>
        private IEnumerable<object> extractParameters;
        private Func<SensoryInformation, SensoryInformation> riFilter;
        private Func<ActivationCollection, ActivationCollection> rtiFilter;

        /// <summary>
        /// Guards dying and every alive flag; worker loops give up its read side only while
        /// blocked, so a kill's write lock can enter between their steps.
        /// </summary>
        private ReaderWriterLockSlim _alocker;
        /// <summary>
        /// Guards frs, rers, irls and mas; readers such as UpdateActionPotentials and ARS take its
        /// read side.
        /// </summary>
        private ReaderWriterLockSlim _rlocker;
        /// <summary>
        /// Guards idns.
        /// </summary>
        private ReaderWriterLockSlim _idnlocker;
        /// <summary>
        /// Guards WaitPublishers and the hold counts inside it.
        /// </summary>
        private ReaderWriterLockSlim _wlocker;
        private ReaderWriterLockSlim _wulocker;
        /// <summary>
        /// For each timing, the publishers it waits on and their hold counts per time stamp; a
        /// timing with no entry here is released as soon as any hold update for it arrives.
        /// </summary>
        private Dictionary<TimedEventArgs.Timings, Dictionary<IPublishes, WaitPublisherTuple>> WaitPublishers;
        /// <summary>
        /// The decision time of each choice, by its input's time stamp.
        /// </summary>
        private Dictionary<long, long> decisionTimes;
        /// <summary>
        /// Parameter changes waiting for their timing: the time stamp from which each applies.
        /// </summary>
        private List<Tuple<long, ParameterTuple>> pendingParameters;

        private event EventHandler<ParameterChangeRequestedEventArgs> ParameterChangeRequest;
        private event EventHandler<PerceivedSensoryInformationModifiedEventArgs> PerceptModification;
        private event EventHandler<ActionPotentialUpdatedEventArgs> APModification;
        private event EventHandler<TimingHoldRequestedEventArgs> WMUpdateTimingHold;

        #endregion

        #region Construction and threads

        /// <summary>
        /// Builds its own parameter object from the given one, or from the global one when null.
        /// Initialize needs this object and the working memory to exist before it runs.
        /// </summary>
        internal ActionCenteredSubsystem(Guid agentID, ActionCenteredSubsystemParameters pars)
        {
            aID = agentID;
            l_p = new ActionCenteredSubsystemParameters(pars ?? g_p);
            wm = new WorkingMemory(aID, l_p);
            Initialize();
        }

        /// <summary>
        /// Makes the stores, locks and handles, binds the parameters to this subsystem and starts
        /// the threads its parameters call for.
        /// </summary>
        private void Initialize()
        {
            // Stores, locks and handles are made before any thread starts because the threads use
            // them; calling this again, as CompleteDeserialization does, replaces each store with
            // an empty one.
            rers = new RuleCollection<RefineableActionRule>();
            irls = new RuleCollection<IRLRule>();
            frs = new RuleCollection<FixedRule>();
            idns = new ImplicitComponentCollection();
            mas = new Dictionary<Guid, RefineableActionRule>();
            extractFactory = RefineableActionRule.Factory;
            _alocker = new ReaderWriterLockSlim();
            _rlocker = new ReaderWriterLockSlim();
            _idnlocker = new ReaderWriterLockSlim();
            _wlocker = new ReaderWriterLockSlim();
            _wulocker = new ReaderWriterLockSlim();
            _pemlocker = new ReaderWriterLockSlim();
            _lemlocker = new ReaderWriterLockSlim();
            _wmhlocker = new ReaderWriterLockSlim();
            WaitPublishers = new Dictionary<TimedEventArgs.Timings, Dictionary<IPublishes, WaitPublisherTuple>>();
            decisionTimes = new Dictionary<long, long>();
            pendingParameters = new List<Tuple<long, ParameterTuple>>();
            aRand = new Random();
            delWaitHandle = new AutoResetEvent(false);
            // Binds the parameters to this subsystem; FlushInternals binds them again after
            // swapping the stores.
            l_p.AffiliatedACS = this;
            // The choice threads always start; learning, deletion and action-potential threads
            // start only when their flag is set, and the internal Start methods can start them
            // later.
            StartCAThreads();
            if (l_p.PERFORM_LEARNING)
                StartLThreads();
            if (l_p.PERFORM_DELETION_BY_DENSITY)
                StartDelThreads();
            if (l_p.USE_ACTION_POTENTIAL)
                StartAPThreads();
        }

        /// <summary>
        /// Runs under the write lock so the dying check and the start happen as one step against
        /// Die; a call while the threads are up does nothing. Each start makes fresh holds and
        /// queues, so anything parked before a kill is gone.
        /// </summary>
        private void StartCAThreads()
        {
            _alocker.EnterWriteLock();
            if (!dying && caThread == null)
            {
                ca_hold = new SortedDictionary<long, SensoryInformation>();
                caAdd_hold = new SortedDictionary<long, ActivationCollection>();
                caRemove_hold = new SortedDictionary<long, HashSet<Guid>>();
                _cahlocker = new ReaderWriterLockSlim();
                pWaitHandle = new Dictionary<long, ManualResetEventSlim>();
                caQueue = new Queue<SensoryInformation>();
                _caqlocker = new ReaderWriterLockSlim();
                caWaitHandle = new AutoResetEvent(false);
                caQueueHandle = new AutoResetEvent(false);
                caReadyHandle = new AutoResetEvent(false);
                alive_ca = true;
                caThread = new Thread(ChooseAction);
                caThread.Start();
                caQueueThread = new Thread(ChooseActionQueuing);
                caQueueThread.Start();
            }
            _alocker.ExitWriteLock();
        }

        /// <summary>
        /// Clears alive_ca, then frees everything waiting on a perception handle. It keeps setting
        /// the three auto-reset handles every millisecond until both threads exit, because one set
        /// frees only one waiter and a thread may reach its wait after a single set.
        /// </summary>
        private void KillCAThreads()
        {
            if (caThread != null)
            {
                _alocker.EnterWriteLock();
                alive_ca = false;
                _alocker.ExitWriteLock();
                _cahlocker.EnterWriteLock();
                // Setting each perception handle before clearing the map lets anything blocked on
                // one return.
                foreach (ManualResetEventSlim h in pWaitHandle.Values)
                    h.Set();
                pWaitHandle.Clear();
                _cahlocker.ExitWriteLock();
                while (caThread.IsAlive || caQueueThread.IsAlive)
                {
                    caQueueHandle.Set();
                    caWaitHandle.Set();
                    caReadyHandle.Set();
                    Thread.Sleep(1);
                }
                caThread = null;
                caQueueThread = null;
            }
        }

        /// <summary>
        /// Also makes an empty record of past choices under _lemlocker, so HasLocalEM and
        /// ExtractRule start from nothing after each start.
        /// </summary>
        internal void StartLThreads()
        {
            _alocker.EnterWriteLock();
            if (!dying && lThread == null)
            {
                l_hold = new SortedDictionary<long, LearningTuple>();
                _lhlocker = new ReaderWriterLockSlim();
                lQueue = new Queue<LearningTuple>();
                _lqlocker = new ReaderWriterLockSlim();
                lWaitHandle = new AutoResetEvent(false);
                lQueueHandle = new AutoResetEvent(false);
                lReadyHandle = new AutoResetEvent(false);
                _lemlocker.EnterWriteLock();
                localem = new Dictionary<long, LocalEpisodicMemoryTuple>();
                _lemlocker.ExitWriteLock();
                alive_l = true;
                lThread = new Thread(PerformLearning);
                lThread.Start();
                lQueueThread = new Thread(PerformLearningQueuing);
                lQueueThread.Start();
            }
            _alocker.ExitWriteLock();
        }

        /// <summary>
        /// Stops learning; the local records of past choices go with it, so feedback is no longer
        /// taken.
        /// </summary>
        internal void KillLThreads()
        {
            if (lThread != null)
            {
                _alocker.EnterWriteLock();
                alive_l = false;
                _alocker.ExitWriteLock();
                while (lThread.IsAlive || lQueueThread.IsAlive)
                {
                    lQueueHandle.Set();
                    lWaitHandle.Set();
                    lReadyHandle.Set();
                    Thread.Sleep(1);
                }
                lThread = null;
                lQueueThread = null;
                // The record is dropped only after both threads have stopped; HasLocalEM treats
                // the null map as no record.
                _lemlocker.EnterWriteLock();
                localem = null;
                _lemlocker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Hands released learning requests to the learning thread one at a time, once it is
        /// ready. A request whose choice is no longer on record is dropped.
        /// </summary>
        private void PerformLearningQueuing()
        {
            // The read lock is held except while blocked. alive_l is checked again after every
            // wait because a kill may have happened during it.
            _alocker.EnterReadLock();
            while (alive_l)
            {
                LearningTuple toProcess = null;
                // The queue handle is auto-reset and set once per released batch. This inner loop
                // therefore keeps dequeuing without waiting while requests remain.
                while (toProcess == null && alive_l)
                {
                    _lqlocker.EnterWriteLock();
                    if (lQueue.Count > 0)
                        toProcess = lQueue.Dequeue();
                    _lqlocker.ExitWriteLock();
                    if (toProcess == null)
                    {
                        _alocker.ExitReadLock();
                        lQueueHandle.WaitOne();
                        _alocker.EnterReadLock();
                    }
                    else if (!HasLocalEM(toProcess.Time_Stamp))
                        toProcess = null;
                }
                if (alive_l)
                {
                    _alocker.ExitReadLock();
                    // Two-step handshake: wait until the learning thread signals ready, then pass
                    // it the request through l_input and wake it.
                    lReadyHandle.WaitOne();
                    _alocker.EnterReadLock();
                    if (alive_l)
                    {
                        l_input = toProcess;
                        lWaitHandle.Set();
                    }
                }
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// delWaitHandle is made in Initialize, not here, so a signal given while no deletion
        /// thread ran stays set and triggers one pass as soon as the thread starts.
        /// </summary>
        internal void StartDelThreads()
        {
            _alocker.EnterWriteLock();
            if (!dying && delThread == null)
            {
                alive_d = true;
                delThread = new Thread(PerformDeletion);
                delThread.Start();
            }
            _alocker.ExitWriteLock();
        }

        internal void KillDelThreads()
        {
            if (delThread != null)
            {
                _alocker.EnterWriteLock();
                alive_d = false;
                _alocker.ExitWriteLock();
                while (delThread.IsAlive)
                {
                    delWaitHandle.Set();
                    Thread.Sleep(1);
                }
                delThread = null;
            }
        }

        /// <summary>
        /// Deletes rules by density each time the learning thread signals it.
        /// </summary>
        private void PerformDeletion()
        {
            _alocker.EnterReadLock();
            while (alive_d)
            {
                _alocker.ExitReadLock();
                delWaitHandle.WaitOne();
                _alocker.EnterReadLock();
                // Rechecked after the wait so the wake-ups sent by KillDelThreads do not run a
                // deletion.
                if (alive_d)
                    DoDeletion();
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// The queue exists only while this thread runs; Release enqueues for it only when alive_ap
        /// is true, so inputs released earlier are never seen here.
        /// </summary>
        internal void StartAPThreads()
        {
            _alocker.EnterWriteLock();
            if (!dying && apThread == null)
            {
                apQueue = new Queue<SensoryInformation>();
                _apqlocker = new ReaderWriterLockSlim();
                apQueueHandle = new AutoResetEvent(false);
                alive_ap = true;
                apThread = new Thread(UpdateActionPotentials);
                apThread.Start();
            }
            _alocker.ExitWriteLock();
        }

        internal void KillAPThreads()
        {
            if (apThread != null)
            {
                _alocker.EnterWriteLock();
                alive_ap = false;
                _alocker.ExitWriteLock();
                while (apThread.IsAlive)
                {
                    apQueueHandle.Set();
                    Thread.Sleep(1);
                }
                apThread = null;
            }
        }

        /// <summary>
        /// For each released input, publishes the action potential of each action: the highest
        /// support the eligible top-level rules give it.
        /// </summary>
        private void UpdateActionPotentials()
        {
            // Rules are read under the rule read lock, so commits and retractions wait until a
            // pass ends.
            _alocker.EnterReadLock();
            while (alive_ap)
            {
                _apqlocker.EnterWriteLock();
                SensoryInformation si = (apQueue.Count > 0) ? apQueue.Dequeue() : null;
                _apqlocker.ExitWriteLock();
                if (si == null)
                {
                    _alocker.ExitReadLock();
                    apQueueHandle.WaitOne();
                    _alocker.EnterReadLock();
                    continue;
                }
                Dictionary<Guid, double> potentials = new Dictionary<Guid, double>();
                _rlocker.EnterReadLock();
                // Fixed, refineable and IRL candidates are all considered together.
                foreach (ActionRule r in frs.GetCandidates(si, aID).Cast<ActionRule>().Concat(rers.GetCandidates(si, aID)).Concat(irls.GetCandidates(si, aID)))
                {
                    // An ineligible candidate counts as zero support, so its action still appears
                    // in the result with potential 0 unless another rule supports it. Example:
                    // candidates for action A giving 0.4 and 0.7 leave A at 0.7.
                    double s = r.IsEligible(si) ? r.CalculateSupport(si) : 0;
                    if (!potentials.ContainsKey(r.ActionChunkID) || potentials[r.ActionChunkID] < s)
                        potentials[r.ActionChunkID] = s;
                }
                _rlocker.ExitReadLock();
                InvokeEvent(new ActionPotentialUpdatedEventArgs(si.TimeStamp, potentials));
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// dying is set under the write lock first so no Start method can bring a thread back; then
        /// each group of threads is stopped in turn.
        /// </summary>
        internal void Die()
        {
            _alocker.EnterWriteLock();
            dying = true;
            _alocker.ExitWriteLock();
            KillCAThreads();
            KillLThreads();
            KillDelThreads();
            KillAPThreads();
        }

        /// <summary>
        /// Reruns Initialize, rebuilding stores, locks and the threads the parameters call for, as
        /// after construction.
        /// </summary>
        internal void CompleteDeserialization()
        {
            Initialize();
        }

        #endregion

        #region Holds

        /// <summary>
        /// Releases one hold the sender placed on each timing for this time stamp. When no
        /// publisher holds a timing any more, the work held for it up to this time stamp goes on.
        /// </summary>
        private void UpdateWaitPublisherHolds(IPublishes sender, long timeStamp, params TimedEventArgs.Timings[] timings)
        {
            // Example: publishers P and Q each hold CHOOSE_ACTION once for time 5. P's update
            // leaves a sum of 1, so nothing happens. Q's update brings the sum to 0, resets both
            // for time 5 and releases CHOOSE_ACTION up to 5.
            foreach (TimedEventArgs.Timings t in timings)
            {
                bool release = true;
                _wlocker.EnterWriteLock();
                if (WaitPublishers.ContainsKey(t))
                {
                    if (WaitPublishers[t].ContainsKey(sender))
                        WaitPublishers[t][sender].DecrementCount(timeStamp);
                    // Sums every publisher's remaining holds for this time stamp; zero or less
                    // means none is waiting.
                    release = WaitPublishers[t].Values.Sum(i => i.Count(timeStamp)) <= 0;
                    if (release)
                        foreach (WaitPublisherTuple w in WaitPublishers[t].Values)
                            w.Reset(timeStamp);
                }
                _wlocker.ExitWriteLock();
                // Release runs outside _wlocker because it takes the hold and queue locks.
                if (release)
                    Release(t, timeStamp);
            }
        }

        /// <summary>
        /// Moves everything held for the timing at or before the time stamp into its worker's queue
        /// and wakes that worker.
        /// </summary>
        private void Release(TimedEventArgs.Timings timing, long timeStamp)
        {
            switch (timing)
            {
                case TimedEventArgs.Timings.CHOOSE_ACTION:
                    _cahlocker.EnterWriteLock();
                    List<SensoryInformation> released = new List<SensoryInformation>();
                    // Held keys come out in ascending order. Example: inputs held at 3 and 7 and
                    // additions at 2 and 5, released at 7. Input 3 takes addition 2; input 7 takes
                    // addition 5, since 2 has already been used and removed.
                    foreach (long k in ca_hold.Keys.Where(k => k <= timeStamp).ToList())
                    {
                        SensoryInformation si = ca_hold[k];
                        // Working-memory changes held up to this input are merged into it.
                        foreach (long a in caAdd_hold.Keys.Where(a => a <= k).ToList())
                        {
                            si.AddRange(caAdd_hold[a]);
                            caAdd_hold.Remove(a);
                        }
                        // Held removals are applied to the input's own collection by ID.
                        foreach (long r in caRemove_hold.Keys.Where(r => r <= k).ToList())
                        {
                            foreach (Guid id in caRemove_hold[r])
                                si.UnboxedCollection.Remove(id);
                            caRemove_hold.Remove(r);
                        }
                        ca_hold.Remove(k);
                        released.Add(si);
                    }
                    // Frees every perception waiter at or before this time stamp and forgets its
                    // handle.
                    foreach (long k in pWaitHandle.Keys.Where(k => k <= timeStamp).ToList())
                    {
                        pWaitHandle[k].Set();
                        pWaitHandle.Remove(k);
                    }
                    _cahlocker.ExitWriteLock();
                    if (released.Count > 0)
                    {
                        _caqlocker.EnterWriteLock();
                        foreach (SensoryInformation si in released)
                            caQueue.Enqueue(si);
                        _caqlocker.ExitWriteLock();
                        caQueueHandle.Set();
                        // The same input objects are queued for both the choice thread and the
                        // action-potential thread.
                        if (alive_ap)
                        {
                            _apqlocker.EnterWriteLock();
                            foreach (SensoryInformation si in released)
                                apQueue.Enqueue(si);
                            _apqlocker.ExitWriteLock();
                            apQueueHandle.Set();
                        }
                    }
                    break;
                case TimedEventArgs.Timings.LEARNING:
                    // l_hold is null until learning has been started, so there is nothing to
                    // release.
                    if (l_hold == null)
                        break;
                    _lhlocker.EnterWriteLock();
                    List<LearningTuple> toLearn = new List<LearningTuple>();
                    foreach (long k in l_hold.Keys.Where(k => k <= timeStamp).ToList())
                    {
                        toLearn.Add(l_hold[k]);
                        l_hold.Remove(k);
                    }
                    _lhlocker.ExitWriteLock();
                    if (toLearn.Count > 0)
                    {
                        _lqlocker.EnterWriteLock();
                        foreach (LearningTuple l in toLearn)
                            lQueue.Enqueue(l);
                        _lqlocker.ExitWriteLock();
                        lQueueHandle.Set();
                    }
                    break;
            }
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Ignores requests aimed at another target and the variable parameters. NOW changes apply
        /// at once; the rest are parked with their own TIMESTAMP, or the event's time stamp when
        /// that is -1, until ProcessParameterChanges reaches them.
        /// </summary>
        private void ActionCenteredSubsystem_OnParameterChangeRequested(object sender, ParameterChangeRequestedEventArgs e)
        {
            if (e.Target != this)
                return;
            foreach (ParameterTuple p in e.Parameters.Where(p => !p.IsVariable))
            {
                if (p.TIMING == TimedEventArgs.Timings.NOW)
                    SetParameter(p);
                else
                    lock (pendingParameters)
                        pendingParameters.Add(new Tuple<long, ParameterTuple>(p.TIMESTAMP != -1 ? p.TIMESTAMP : e.TimeStamp, p));
            }
        }

        /// <summary>
        /// Applies the parameter changes held for this timing whose time has come.
        /// </summary>
        private void ProcessParameterChanges(TimedEventArgs.Timings timing, long timeStamp)
        {
            // Example: parked (10, LEARNING) and (20, LEARNING); a call for LEARNING at 15 applies
            // only the first and keeps the second.
            List<Tuple<long, ParameterTuple>> due;
            lock (pendingParameters)
            {
                due = pendingParameters.Where(p => p.Item2.TIMING == timing && p.Item1 <= timeStamp).ToList();
                // Due changes are removed before any is applied, so a change after one whose
                // SetParameter throws is not applied later.
                pendingParameters.RemoveAll(due.Contains);
            }
            foreach (var p in due)
                SetParameter(p.Item2);
        }

        /// <summary>
        /// Looks up a public property of that name on the runtime type of this subsystem's
        /// parameters and sets it by reflection. An unknown name throws ArgumentException; a value
        /// of the wrong type makes SetValue throw.
        /// </summary>
        private void SetParameter(ParameterTuple p)
        {
            PropertyInfo property = l_p.GetType().GetProperty(p.NAME);
            if (property == null)
                throw new ArgumentException("A parameter with the name " + p.NAME + " could not be found in the parameters class of the ACS of agent " + Agent.TryGetName(aID));
            property.SetValue(l_p, p.VALUE, null);
        }

        /// <summary>
        /// Ignores senders that do not publish perceptions. While the choice threads run, the input
        /// is parked by its time stamp; a second input with the same time stamp replaces the first.
        /// When they are stopped, the input is dropped and no hold is updated.
        /// </summary>
        private void ActionCenteredSubsystem_OnSensoryInformationPerceived(object sender, SensoryInformationPerceivedEventArgs e)
        {
            if (sender is IPublishes<SensoryInformationPerceivedEventArgs>)
            {
                _alocker.EnterReadLock();
                if (alive_ca)
                {
                    _cahlocker.EnterWriteLock();
                    ca_hold[e.TimeStamp] = e.SensoryInformation;
                    _cahlocker.ExitWriteLock();
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + Agent.TryGetName(aID) + ") received the sensory information perceived at time: " + e.TimeStamp);
                    // The lock is let go before the hold update because that update may call
                    // Release.
                    _alocker.ExitReadLock();
                    UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
                }
                else _alocker.ExitReadLock();
            }
        }

        /// <summary>
        /// Only updates the holds this publisher had on the timings its event precedes.
        /// </summary>
        private void ActionCenteredSubsystem_OnGoalStructureUpdated(object sender, GoalStructureUpdatedEventArgs e)
        {
            if (sender is IPublishes<GoalStructureUpdatedEventArgs>)
                UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
        }

        /// <summary>
        /// Applies the requested updates to working memory and publishes the result.
        /// </summary>
        private void ActionCenteredSubsystem_OnWorkingMemoryUpdateRequested(object sender, WorkingMemoryUpdateRequestedEventArgs e)
        {
            // Applies the actions in order under _wmhlocker. Example: memory holding A and B with
            // SET_RESET on B at 0.8 reports A removed and leaves only B at 0.8.
            if (!(sender is IPublishes<WorkingMemoryUpdateRequestedEventArgs>))
                return;
            List<Guid> removed = new List<Guid>();
            ActivationCollection activations = new ActivationCollection();
            _wmhlocker.EnterWriteLock();
            foreach (Tuple<WorkingMemory.RecognizedActions, Guid, double> a in e.Actions)
            {
                // Both clearing actions report every present ID except the target as removed.
                if (a.Item1 == WorkingMemory.RecognizedActions.RESET_ALL || a.Item1 == WorkingMemory.RecognizedActions.SET_RESET)
                {
                    wm.UnboxedCollectionLocker.EnterReadLock();
                    removed.AddRange(wm.UnboxedCollection.Select(t => t.Item1).Where(id => id != a.Item2));
                    wm.UnboxedCollectionLocker.ExitReadLock();
                    wm.Clear();
                }
                else
                {
                    // Removes every entry with this ID; only RESET reports them, once per entry
                    // removed, since SET puts the ID back.
                    while (wm.Remove(a.Item2))
                        if (a.Item1 == WorkingMemory.RecognizedActions.RESET)
                            removed.Add(a.Item2);
                }
                if (a.Item1 == WorkingMemory.RecognizedActions.SET || a.Item1 == WorkingMemory.RecognizedActions.SET_RESET)
                    wm.Add(a.Item2, a.Item3, e.TimeStamp);
            }
            // The published activations are a snapshot taken before _wmhlocker is let go; the
            // event and the hold update happen outside it.
            wm.UnboxedCollectionLocker.EnterReadLock();
            foreach (Tuple<Guid, long, double> t in wm.UnboxedCollection)
                activations.Add(t.Item1, t.Item3);
            wm.UnboxedCollectionLocker.ExitReadLock();
            _wmhlocker.ExitWriteLock();
            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + Agent.TryGetName(aID) + ") updated its working memory at time: " + e.TimeStamp);
            InvokeEvent(new WorkingMemoryUpdatedEventArgs(e.TimeStamp, activations, removed));
            UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
        }

        /// <summary>
        /// Used for both reasoning and retrieval completion; it only updates the sender's holds.
        /// </summary>
        private void ActionCenteredSubsystem_OnCompleted(object sender, TimedEventArgs e)
        {
            if (sender is IPublishes)
                UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
        }

        /// <summary>
        /// Adds a hold for the time stamp on each timing for which the sender is a registered,
        /// not continuous, publisher.
        /// </summary>
        private void ActionCenteredSubsystem_OnTimingHoldRequested(object sender, TimingHoldRequestedEventArgs e)
        {
            // Adds one hold per time stamp for each timing the sender is registered for.
            // Continuous and unregistered publishers are ignored, so their later updates have no
            // count to bring down here.
            _wlocker.EnterWriteLock();
            foreach (TimedEventArgs.Timings t in e.Precedes)
            {
                if (WaitPublishers.ContainsKey(t) && WaitPublishers[t].ContainsKey((IPublishes)sender) && !WaitPublishers[t][(IPublishes)sender].IsContinuous)
                    WaitPublishers[t][(IPublishes)sender].IncrementCount(e.TimeStamp);
            }
            _wlocker.ExitWriteLock();
        }

        /// <summary>
        /// Each getter builds a new delegate over the same method; delegates compare equal by
        /// target and method, so one obtained later can still unsubscribe one obtained earlier.
        /// </summary>
        EventHandler<ParameterChangeRequestedEventArgs> ISubscribes<ParameterChangeRequestedEventArgs>.OnEventHandler { get { return new EventHandler<ParameterChangeRequestedEventArgs>(ActionCenteredSubsystem_OnParameterChangeRequested); } }
        EventHandler<SensoryInformationPerceivedEventArgs> ISubscribes<SensoryInformationPerceivedEventArgs>.OnEventHandler { get { return new EventHandler<SensoryInformationPerceivedEventArgs>(ActionCenteredSubsystem_OnSensoryInformationPerceived); } }
        EventHandler<GoalStructureUpdatedEventArgs> ISubscribes<GoalStructureUpdatedEventArgs>.OnEventHandler { get { return new EventHandler<GoalStructureUpdatedEventArgs>(ActionCenteredSubsystem_OnGoalStructureUpdated); } }
        EventHandler<WorkingMemoryUpdateRequestedEventArgs> ISubscribes<WorkingMemoryUpdateRequestedEventArgs>.OnEventHandler { get { return new EventHandler<WorkingMemoryUpdateRequestedEventArgs>(ActionCenteredSubsystem_OnWorkingMemoryUpdateRequested); } }
        EventHandler<WorkingMemoryUpdatedEventArgs> ISubscribes<WorkingMemoryUpdatedEventArgs>.OnEventHandler { get { return new EventHandler<WorkingMemoryUpdatedEventArgs>(ActionCenteredSubsystem_OnWorkingMemoryUpdated); } }
        EventHandler<LearningRequestedEventArgs> ISubscribes<LearningRequestedEventArgs>.OnEventHandler { get { return new EventHandler<LearningRequestedEventArgs>(ActionCenteredSubsystem_OnLearningRequested); } }
        EventHandler<ReasoningCompletedEventArgs> ISubscribes<ReasoningCompletedEventArgs>.OnEventHandler { get { return new EventHandler<ReasoningCompletedEventArgs>(ActionCenteredSubsystem_OnCompleted); } }
        EventHandler<RetrieveCompletedEventArgs> ISubscribes<RetrieveCompletedEventArgs>.OnEventHandler { get { return new EventHandler<RetrieveCompletedEventArgs>(ActionCenteredSubsystem_OnCompleted); } }
        EventHandler<TimingHoldRequestedEventArgs> ISubscribes<TimingHoldRequestedEventArgs>.OnEventHandler { get { return new EventHandler<TimingHoldRequestedEventArgs>(ActionCenteredSubsystem_OnTimingHoldRequested); } }
        EventHandler<PublicationTimingsSpecifiedEventArgs> ISubscribes.PublicationTimingsSpecifiedEventHandler { get { return new EventHandler<PublicationTimingsSpecifiedEventArgs>(ActionCenteredSubsystem_OnPublicationTimingSpecified); } }
        EventHandler<PublisherAvailableEventArgs> ISubscribes.PublisherAvailableEventHandler { get { return new EventHandler<PublisherAvailableEventArgs>(ActionCenteredSubsystem_OnPublisherAvailable); } }
        EventHandler<PublisherRemovedEventArgs> ISubscribes.PublisherRemovedEventHandler { get { return new EventHandler<PublisherRemovedEventArgs>(ActionCenteredSubsystem_OnPublisherRemoved); } }
        EventHandler<SubscribeRequestedEventArgs> IPublishes.SubscribeRequestedEventHandler { get { return new EventHandler<SubscribeRequestedEventArgs>(ActionCenteredSubsystem_OnSubscribeRequested); } }
        EventHandler<UnsubscribeRequestedEventArgs> IPublishes.UnsubscribeRequestedEventHandler { get { return new EventHandler<UnsubscribeRequestedEventArgs>(ActionCenteredSubsystem_OnUnsubscribeRequested); } }

        #endregion

        #region Internals

        /// <summary>
        /// The time the choice made for this input took: the top level's decision time when rules
        /// made it, the bottom level's otherwise. With forget set it is forgotten afterwards.
        /// </summary>
        internal long GetDecisionTime(long timeStamp, bool forget)
        {
            lock (decisionTimes)
            {
                long dt;
                if (!decisionTimes.TryGetValue(timeStamp, out dt))
                {
                    // Copied into a local so the test reads one record even if prevEM is replaced
                    // meanwhile.
                    LocalEpisodicMemoryTuple em = prevEM;
                    dt = (em != null && em.RelatedSI.TimeStamp == timeStamp && em.ComponentsUsed.Any(c => c is Rule)) ?
                        Parameters.TOP_LEVEL_DECISION_TIME : Parameters.BOTTOM_LEVEL_DECISION_TIME;
                    decisionTimes[timeStamp] = dt;
                }
                if (forget)
                    decisionTimes.Remove(timeStamp);
                return dt;
            }
        }

        /// <summary>
        /// Extracts a rule for the action chosen on the input at this time stamp. For each
        /// dimension with an active value in the input, the active values are allowed and the
        /// others excluded.
        /// </summary>
        private RefineableActionRule ExtractRule(long timeStamp, ActivationCollection input, EligibilityChecker elChecker)
        {
            _lemlocker.EnterReadLock();
            Guid chosen = localem[timeStamp].ChosenActionID;
            _lemlocker.ExitReadLock();
            List<object> pars = new List<object> { World.GetActionChunk(chosen) };
            if (elChecker != null)
                pars.Add(elChecker);
            if (extractParameters != null)
                pars.AddRange(extractParameters);
            RefineableActionRule r = (RefineableActionRule)extractFactory.Generate(pars.ToArray());
            r.AgentID = aID;
            Agent a = World.GetAgent(aID);
            // The activation threshold comes from the agent's parameters, or from the global agent
            // parameters when the agent is not found.
            double min = (a == null) ? Agent.GlobalParameters.MIN_ACTIVATION : a.Parameters.MIN_ACTIVATION;
            // Example with a threshold of 0: color red at 1 and color blue at 0 make color active,
            // so red is allowed and blue excluded; size big at 0 has no active value and is left
            // out of the condition.
            HashSet<object> activeDims = new HashSet<object>(input.Where(t => t.ACTIVATION > min).Select(t => t.WORLD_OBJECT.AsDimensionValuePair.Dimension));
            foreach (ActivationTuple t in input.Where(t => activeDims.Contains(t.WORLD_OBJECT.AsDimensionValuePair.Dimension)))
                r.GeneralizedCondition.Add(t.WORLD_OBJECT, t.ACTIVATION > min);
            return r;
        }

        /// <summary>
        /// False when learning is stopped, since the record is then null.
        /// </summary>
        internal bool HasLocalEM(long timeStamp)
        {
            _lemlocker.EnterReadLock();
            bool has = localem != null && localem.ContainsKey(timeStamp);
            _lemlocker.ExitReadLock();
            return has;
        }

        /// <summary>
        /// Stores the rule by its kind; an ActionRule of none of the three kinds is stored nowhere.
        /// Each non-fixed rule also ensures its action has a match-all rule, made once per action
        /// ID from the factory with the action alone.
        /// </summary>
        internal void CommitActionRule(ActionRule r)
        {
            _rlocker.EnterWriteLock();
            if (r is FixedRule)
                frs.Add((FixedRule)r);
            else if (r is IRLRule)
                irls.Add((IRLRule)r);
            else if (r is RefineableActionRule)
                rers.Add((RefineableActionRule)r);
            if (!(r is FixedRule) && !mas.ContainsKey(r.ActionChunkID))
            {
                RefineableActionRule ma = (RefineableActionRule)extractFactory.Generate(r.Action);
                ma.IsMatchAll = true;
                mas.Add(r.ActionChunkID, ma);
            }
            _rlocker.ExitWriteLock();
        }

        /// <summary>
        /// True only when the rule was present and removed; the action's match-all rule stays even
        /// when its last rule is retracted.
        /// </summary>
        internal bool RetractActionRule(ActionRule r)
        {
            _rlocker.EnterWriteLock();
            bool retracted = false;
            if (r is FixedRule)
                retracted = frs.Contains((FixedRule)r) && frs.Remove((FixedRule)r);
            else if (r is IRLRule)
                retracted = irls.Contains((IRLRule)r) && irls.Remove((IRLRule)r);
            else if (r is RefineableActionRule)
                retracted = rers.Contains((RefineableActionRule)r) && rers.Remove((RefineableActionRule)r);
            _rlocker.ExitWriteLock();
            return retracted;
        }

        internal void CommitImplicitDecisionNetwork(ImplicitComponent n)
        {
            _idnlocker.EnterWriteLock();
            idns.Add(n);
            _idnlocker.ExitWriteLock();
        }

        internal bool RetractImplicitDecisionNetwork(ImplicitComponent n)
        {
            _idnlocker.EnterWriteLock();
            bool retracted = idns.Remove(n);
            _idnlocker.ExitWriteLock();
            return retracted;
        }

        /// <summary>
        /// Takes every rule and network out of the subsystem.
        /// </summary>
        internal void FlushInternals(Agent a)
        {
            _rlocker.EnterWriteLock();
            _idnlocker.EnterWriteLock();
            foreach (object o in frs.Cast<object>().Concat(rers).Concat(irls).Concat(idns))
                a.RemovePublisherSubscriber(o);
            rers = new RuleCollection<RefineableActionRule>();
            irls = new RuleCollection<IRLRule>();
            frs = new RuleCollection<FixedRule>();
            idns = new ImplicitComponentCollection();
            mas.Clear();
            l_p.AffiliatedACS = this;
            _idnlocker.ExitWriteLock();
            _rlocker.ExitWriteLock();
        }

        /// <summary>
        /// Forgets the last choice, so the next one is not weighed against it.
        /// </summary>
        internal void EndEpisode(long timeStamp)
        {
            _pemlocker.EnterWriteLock();
            prevEM = null;
            _pemlocker.ExitWriteLock();
        }

        public static ActionCenteredSubsystemParameters GlobalParameters { get { return g_p; } }

        public ActionCenteredSubsystemParameters Parameters { get { return l_p; } }

        /// <summary>
        /// A list copied under the read lock in the order fixed, refineable, IRL; later commits and
        /// retractions do not change it.
        /// </summary>
        public IEnumerable<ActionRule> ARS
        {
            get
            {
                _rlocker.EnterReadLock();
                List<ActionRule> rules = frs.Cast<ActionRule>().Concat(rers).Concat(irls).ToList();
                _rlocker.ExitReadLock();
                return rules;
            }
        }

        /// <summary>
        /// A copy taken under the read lock, like ARS.
        /// </summary>
        public IEnumerable<ImplicitComponent> IDN
        {
            get
            {
                _idnlocker.EnterReadLock();
                List<ImplicitComponent> networks = idns.ToList();
                _idnlocker.ExitReadLock();
                return networks;
            }
        }

        public WorkingMemory WM { get { return wm; } }

        /// <summary>
        /// The working memory's own lock; readers of its collection take it, as the update handler
        /// does.
        /// </summary>
        internal ReaderWriterLockSlim WMLocker { get { return wm.UnboxedCollectionLocker; } }

        /// <summary>
        /// A new array on each get, with two dimension-value pairs of this type for the
        /// action-potential reservations.
        /// </summary>
        public IWorldObject[] MetaInfo
        {
            get
            {
                return new IWorldObject[] {
                    World.NewDimensionValuePair(typeof(ActionCenteredSubsystem), MetaInfoReservations.ACTION_POTENTIAL),
                    World.NewDimensionValuePair(typeof(ActionCenteredSubsystem), MetaInfoReservations.PERFORMING_ACTION_POTENTIAL) };
            }
        }

        #endregion

        public partial class ActionCenteredSubsystemParameters
        {
            /// <summary>
            /// True only for the instance held in g_p.
            /// </summary>
            private readonly bool isGlobal;
            private ActionCenteredSubsystem acs;
            private LevelSelectionMethods lsMeth = LevelSelectionMethods.STOCHASTIC;
            private LevelSelectionOptions lsOpt = LevelSelectionOptions.FIXED;
            private long tlDtime = 300, blDtime = 300, maxDtime = 1000, mcsMaxDtime = -1;
            private double pmThresh = 0.5, vC3 = 1, vC4 = 2, mcsBL = 0, mcsRER = 0, mcsIRL = 0, mcsFR = 0, mcsA = 1, mcsB = 1;
            private double fBL = 1, vBLBeta = 1, fRER = 1, vRERBeta = 1, fIRL = 1, vIRLBeta = 1, fFR = 1, vFRBeta = 1;
            private double extProb = 1, gsProb = 1, wmProb = 1, nReasonProb = 1, nRetrieveProb = 1, paramProb = 1;
            private double mDiscount = 0.9, actPersist = 0, selectTemp = 0.1, selectThresh = 0, apDefault = 1;
            private bool extract = false, learnBL = true, learnTD = false, refineRER = true, refineIRL = true, doDel = false, useAP = false;
            private int delFreq = 100, wmCapacity = 7, minNeighbors = 1;

            /// <summary>
            /// Defaults to a non-global instance; only g_p passes true.
            /// </summary>
            internal ActionCenteredSubsystemParameters(bool isGlobal = false)
            {
                this.isGlobal = isGlobal;
            }

            /// <summary>
            /// Deletion by density removes the rules that took part in fewer choices than this.
            /// </summary>
            public int MIN_NEIGHBORS
            {
                // Takes any int without a range check.
                get { return minNeighbors; }
                set { minNeighbors = value; }
            }
        }
    }
}
