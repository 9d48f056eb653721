using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using Clarion.Framework.Core.Emotion;

namespace Clarion.Framework
{
    public sealed partial class ActionCenteredSubsystem : ISubscribes<ParameterChangeRequestedEventArgs>,
                                                  ISubscribes<SensoryInformationPerceivedEventArgs>,
                                                  ISubscribes<GoalStructureUpdatedEventArgs>,
                                                  ISubscribes<WorkingMemoryUpdateRequestedEventArgs>,
                                                  ISubscribes<WorkingMemoryUpdatedEventArgs>,
                                                  ISubscribes<LearningRequestedEventArgs>,
                                                  ISubscribes<ReasoningCompletedEventArgs>,
                                                  ISubscribes<RetrieveCompletedEventArgs>,
                                                  ISubscribes<TimingHoldRequestedEventArgs>,
                                                  IPublishes<ParameterChangeRequestedEventArgs>,
                                                  IPublishes<WorkingMemoryUpdatedEventArgs>,
                                                  IPublishes<WorkingMemoryUpdateRequestedEventArgs>,
                                                  IPublishes<GoalStructureUpdateRequestedEventArgs>,
                                                  IPublishes<ReasoningRequestedEventArgs>,
                                                  IPublishes<RetrieveRequestedEventArgs>,
                                                  IPublishes<TimingHoldRequestedEventArgs>,
                                                  IPublishes<ExternalActionRecommendedEventArgs>,
                                                  IPublishes<PerceivedSensoryInformationModifiedEventArgs>,
                                                  IPublishes<ActionPotentialUpdatedEventArgs>,
                                                  IDefinesAgentMetaInfo
    {
        private void ActionCenteredSubsystem_OnWorkingMemoryUpdated(object sender, WorkingMemoryUpdatedEventArgs e)
        {
            // Notices from a sender that is not a publisher of this event type are ignored without
            // any reply.
            if (sender is IPublishes<WorkingMemoryUpdatedEventArgs>)
            {
                // The read lock covers the alive check and all later work, so a shutdown that
                // takes the write lock cannot interleave with buffering.
                _alocker.EnterReadLock();

                // The ACS will only process the event when it is alive.
                if (alive_ca)
                {
                    // Wait for any modification in WM to ensure the consistency of the CA processing
                    _cahlocker.EnterWriteLock();

                    // Several notices can share one timestamp. The first notice's collection is
                    // stored as it is, and later ones merge only their positive activations into
                    // that same object, so the sender's collection is modified too.
                    if (e.WorkingMemoryChunkActivations != null)
                    {
                        if (!(caAdd_hold.ContainsKey(e.TimeStamp)))
                            caAdd_hold.Add(e.TimeStamp, e.WorkingMemoryChunkActivations);
                        else
                            foreach (var x in e.WorkingMemoryChunkActivations.UnboxedCollection.Where(x => x.Value > 0).ToList())
                                caAdd_hold[e.TimeStamp].Add(x.Key, x.Value);
                    }

                    // Removed IDs for the same timestamp are merged as a union. Entries already in
                    // the set are filtered out before Add.
                    if (e.RemovedWMChunkIDs != null)
                    {
                        if (!caRemove_hold.ContainsKey(e.TimeStamp))
                            caRemove_hold.Add(e.TimeStamp, new HashSet<Guid>(e.RemovedWMChunkIDs));
                        else
                            foreach (var x in e.RemovedWMChunkIDs.Where(x => !caRemove_hold[e.TimeStamp].Contains(x)).ToList())
                                caRemove_hold[e.TimeStamp].Add(x);
                    }
                    
                    // If there is a SensoryInformation that holds the ACS from proceed
                    // Note: 
                    // 1. If there is any S under processing (on hold), all CA operation modifying the WM (add or remove) must be on hold until S has been completed.
                    // 2. If the new CA event has a timestamp greater that S, S must be answered first. The WM in this CA is not considered upadted for this CA.
                    // WM from this CA is only considered as such when his timestamp is smaller than the WM from S in processing. If not, one of those
                    // ocurrences is impossible to happen according to the timestamp or because any of the situations described above is invalid
                    bool any_s_holding = (ca_input == null || ca_input.TimeStamp < e.TimeStamp) ?
                                        ca_hold.Any(x => x.Value.TimeStamp <= e.TimeStamp && !x.Value.IsReasoningComplete || x.Value.TimeStamp <= e.TimeStamp) :
                                        true;
                    
                    // When an input in the perception queue holds this change, the handler releases
                    // both locks and blocks on a per-timestamp handle until another thread sets
                    // it. Both locks must be released before Wait, or the thread that signals
                    // would deadlock trying to take them.
                    if (any_s_holding)
                    {
                        // Instantiate a new WaitHandle ManualResetEventSlim
                        if (!pWaitHandle.ContainsKey(e.TimeStamp))
                            pWaitHandle.Add(e.TimeStamp, new ManualResetEventSlim(false));
                        // The handle is taken under the lock, because a release removes it there.
                        ManualResetEventSlim handle = pWaitHandle[e.TimeStamp];

                        // Exit the write lock for letting other threads processing this and others CA
                        _cahlocker.ExitWriteLock();
                        // Exit the subsystem rlock
                        _alocker.ExitReadLock();

                        // Send the CA-event to wait
                        handle.Wait();

                        // If the ACS is alive, it might be that the event is being answered and not needs to be hold, or that a S arrived and 
                        // it needs to be processed first. If not alive at all, the event simply must be killed.
                        _alocker.EnterReadLock();
                        // The subsystem may have been shut down during the wait. The read lock is
                        // dropped before returning because the caller is never released for a dead
                        // subsystem.
                        if (!alive_ca) { _alocker.ExitReadLock(); return; }
                    }
                    // Exit the write lock for letting other threads continue processing the CA event
                    else _cahlocker.ExitWriteLock();

                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + Agent.TryGetName(aID) + ") was notified that the working memory was updated at time: " + e.TimeStamp);
                    // Exit the subsystem rlock
                    _alocker.ExitReadLock();
                    // This is called only after every lock is released, so the sender is answered
                    // outside the subsystem's critical sections. Both return paths above skip it.
                    UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
                }
                else _alocker.ExitReadLock();
            }
        }

        // This buffers a learning request for this subsystem by its learning timestamp. The sender
        // is released right away, with no wait on perception.
        private void ActionCenteredSubsystem_OnLearningRequested(object sender, LearningRequestedEventArgs e)
        {
            if (sender is IPublishes<LearningRequestedEventArgs>)
            {
                // Requests aimed at other targets are ignored and get no reply.
                if (e.Target == this)
                {
                    // Initiates thread independently whether ACS is still alive
                    if (lThread == null) StartLThreads();

                    // The learning thread is started before the alive check, so it may start even
                    // when the request is then dropped.
                    _alocker.EnterReadLock();

                    // The ACS will only process the event when it is alive.
                    if (alive_l)
                    {
                        _lhlocker.EnterWriteLock();

                        // The local episodic memory is stored under its own lock. For a repeated
                        // learning timestamp, the newer one replaces the older one.
                        if (e.LocalEpisodicMemory != null)
                        {
                            _lemlocker.EnterWriteLock();
                            localem[e.LearningInfo.Time_Stamp] = e.LocalEpisodicMemory;
                            _lemlocker.ExitWriteLock();
                        }

                        // For a repeated timestamp, the newer learning info replaces the older one
                        // instead of being merged.
                        if (!l_hold.ContainsKey(e.LearningInfo.Time_Stamp))
                            l_hold.Add(e.LearningInfo.Time_Stamp, e.LearningInfo);
                        else
                            l_hold[e.LearningInfo.Time_Stamp] = e.LearningInfo;

                        _lhlocker.ExitWriteLock();

                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + Agent.TryGetName(aID) + ") received a learning request from the " +
                            sender.GetType().Name + " related to sensory information at time " + e.TimeStamp);

                        // The lock is released before the sender is notified, matching the
                        // working-memory path.
                        _alocker.ExitReadLock();
                        UpdateWaitPublisherHolds((IPublishes)sender, e.TimeStamp, e.Precedes);
                    }
                    else _alocker.ExitReadLock();
                }
            }
        }
    }
}
