using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Clarion.Framework.Templates;
using Clarion.Framework.Core;
using Clarion.Framework.Core.Emotion;

namespace Clarion.Framework
{
    /// <summary>
    /// The ActionCenteredSubsystem class is used to emulate the ACS of the C-A-S architecture.
    /// </summary>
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
        /// <summary>
        /// Chooses an action based on the ActionCenteredSubsystem's state and internal action centered dimensions.
        /// </summary>
        private void ChooseAction()
        {
            #region Local Variables
            Agent a = World.GetAgent(aID);
            Int64 decisionTime;
            int sleepTime;
            ActionChunk act;
            List<ParameterTuple> toOutput;
            IEnumerable<Tuple<WorkingMemory.RecognizedActions, Guid, double>> wmUpdates;
            IEnumerable<Tuple<GoalStructure.RecognizedActions, Guid, double>> gsUpdates;
            IEnumerable<Tuple<NonActionCenteredSubsystem.RecognizedReasoningActions, int, bool>> reasoningRequest;
            IEnumerable<IGrouping<NonActionCenteredSubsystem.RecognizedRetrieveActions, DimensionValuePair>> retrieveRequest;
            ActivationCollection activationMask;
            #endregion

            _alocker.EnterReadLock();
            while (alive_ca)
            {
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The choose action thread (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") is waiting for a choose action request to process");
                // Tells the queuing thread that this thread is free. This is set before the lock
                // is released, and the queuing thread waits on it before it writes ca_input.
                caReadyHandle.Set();
                // The read lock is released while waiting so shutdown can take the write lock.
                // After waking, alive_ca has to be checked again.
                _alocker.ExitReadLock();
                caWaitHandle.WaitOne();//--WAIT--Until the choose action thread is signaled --WAIT--
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The choose action thread (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") was signaled at time: " + ca_input?.TimeStamp);

                //Protect against shutting down
                _alocker.EnterReadLock();
                if (alive_ca)
                {
                    ProcessParameterChanges(TimedEventArgs.Timings.CHOOSE_ACTION, ca_input.TimeStamp);

                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The choose action thread (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") is beginning the process of choosing an action for time: " + ca_input.TimeStamp);

                    var choice = DoChooseAction();

                    //Add the LocalEpisodicMemoryTuple used in this action.
                    //Note: prevEM was set when the previous action was chosen.
                    if (localem != null)
                    {
                        _lemlocker.EnterWriteLock();
                        // The write lock on localem is taken before the read lock on prevEM. The
                        // queuing thread holds the prevEM lock only inside the queue lock, so this
                        // pair must keep a consistent order.
                        _pemlocker.EnterReadLock();//No one should be changing it while we are using it.
                        // Stores the episodic memory tuple under this input's timestamp. The
                        // learning thread later removes it under the same key, so both must use
                        // the same timestamp.
                        localem.Add(ca_input.TimeStamp, prevEM);
                        _pemlocker.ExitReadLock();
                        _lemlocker.ExitWriteLock();
                    }

                    //Note that decisionTime is relative to this action. 
                    decisionTime = GetDecisionTime(ca_input.TimeStamp, false);
                    //--PERCEPTION--Assuming that evaluating the perception and choosing an action take basically equal amounts of time
                    //this seems to be the most appropriate place to wait for the amount of time need to evaluate the next decision. --PERCEPTION--
                    //Sleep if we are actually trying to emulate a cognitive agent. This doesn't need to be exact so we'll use normal threading.
                    if (a != null)
                    {
                        decisionTime += a.Parameters.PERCEPTION_TIME;
                        if (a.Parameters.IN_REAL_TIME)
                        {
                            // Sleeps for whatever part of the decision and perception time has not
                            // yet passed in real time. For example, with a decisionTime of 300 and
                            // 120 ms already gone since the input's real timestamp, this sleeps
                            // 180 ms.
                            sleepTime = (int)(decisionTime - (Int64)(DateTime.Now.Subtract(a.GetRealTimeStamp(ca_input.TimeStamp))).TotalMilliseconds);
                            if (sleepTime > 0) Thread.Sleep(sleepTime);//How traumatic, interrupting a thread at a specific time! (not really since we checked it first, but that was incase the clock is off)
                        }
                    }

                    //Offset the chosen decision time by the timestamp of the perceived information to which this action was a
                    //response.
                    decisionTime = ca_input.TimeStamp + decisionTime;

                    act = World.GetActionChunk(choice.Item1);

                    #region Publish PCREs
                    //Publish any messages to the targeted modules.

                    //Do the standard groupings
                    var targetedPs =
                      from t in act
                      where (t.Dimension is ISubscribes<ParameterChangeRequestedEventArgs>) && (t.Dimension != this)
                      group t by t.Dimension into targets
                      select new
                      {
                          Target = (ISubscribes<ParameterChangeRequestedEventArgs>)targets.Key,
                          Parameters = from t2 in targets select (ParameterTuple)t2.Value.AsIComparable
                      };

                    //Make sure we aren't at the top of the ACS.
                    foreach (var targetedParameters in targetedPs)
                    {
                        toOutput = new List<ParameterTuple>();
                        foreach (ParameterTuple p in targetedParameters.Parameters)
                        {
                            // A variable parameter takes the chosen action's value, choice.Item2,
                            // and the decision time. A fixed parameter is passed on unchanged.
                            if (p.IsVariable) toOutput.Add(new ParameterTuple(p.NAME, choice.Item2, p.TIMING, decisionTime));
                            else toOutput.Add(p);
                        }
                        // A target that accepts timing holds is told first which timings will
                        // change at decisionTime. Each timing is listed once.
                        if (targetedParameters.Target is ISubscribes<TimingHoldRequestedEventArgs>)
                            ((ISubscribes<TimingHoldRequestedEventArgs>)targetedParameters.Target).OnEventHandler(this,
                                new TimingHoldRequestedEventArgs(decisionTime,
                                    (from e in toOutput
                                     select e.TIMING).Distinct().ToArray<TimedEventArgs.Timings>()));
                        //Output the parameter change request
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") is publishing the following parameter change requests (at time: " + decisionTime + ") as specified by the chosen action:\r\n\tTarget = " + targetedParameters.Target.ToString() + ", Parameters:\r\n" +
                          (from t in toOutput select "\t\t" + t.ToString() + "\r\n").Aggregate((s, e) => s + e).TrimEnd(new char[] { '\r', '\n' }));
                        InvokeEvent(new ParameterChangeRequestedEventArgs(decisionTime, targetedParameters.Target, toOutput.ToArray()));
                    }

                    //Do the self groupings
                    targetedPs =
                      from t in act
                      where (t.Dimension is ISubscribes<ParameterChangeRequestedEventArgs>) && (t.Dimension == this)
                      group t by t.Dimension into targets
                      select new
                      {
                          Target = (ISubscribes<ParameterChangeRequestedEventArgs>)targets.Key,
                          Parameters = from t2 in targets select (ParameterTuple)t2.Value.AsIComparable
                      };

                    //Make sure we aren't at the top of the ACS.
                    var targetedParams = targetedPs.FirstOrDefault();
                    if (targetedParams != null)
                    {
                        toOutput = new List<ParameterTuple>();
                        foreach (ParameterTuple p in targetedParams.Parameters)
                        {
                            if (p.IsVariable) toOutput.Add(new ParameterTuple(p.NAME, choice.Item2, p.TIMING, decisionTime));
                            else toOutput.Add(p);
                        }
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") is publishing the following parameter change requests (at time: " + decisionTime + ") as specified by the chosen action:\r\n\tTarget = " + targetedParams.Target.ToString() + ", Parameters:\r\n" +
                          (from t in toOutput select "\t\t" + t.ToString() + "\r\n").Aggregate((s, e) => s + e).TrimEnd(new char[] { '\r', '\n' }));
                        // This calls the handler directly rather than publishing. toOutput is
                        // passed, so variable parameters reach the handler with the chosen value
                        // and the decision time.
                        ActionCenteredSubsystem_OnParameterChangeRequested(this, new ParameterChangeRequestedEventArgs(decisionTime, targetedParams.Target, toOutput.ToArray()));
                    }
                    #endregion

                    #region Publish Action
                    if (act is ExternalActionChunk)
                    {
                        _pemlocker.EnterReadLock();
                        // The flag is read under the prevEM lock because other threads may swap
                        // prevEM.
                        bool isNewWVal = prevEM.ExpectsNewSensoryInformation;
                        _pemlocker.ExitReadLock();
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") chose an external action based on the sensory information at time: " + ca_input.TimeStamp + " and is publishing this recommendation");
                        InvokeEvent(new ExternalActionRecommendedEventArgs(decisionTime, choice.Item1, ca_input, isNewWVal));
                    }
                    else
                    {
                        //Do something with the working memory update list
                        if (act is WorkingMemoryUpdateActionChunk)
                        {
                            // This query is deferred. The subscribers enumerate it when they
                            // consume it.
                            wmUpdates =
                              from t in act
                              where t.Dimension is WorkingMemory.RecognizedActions
                              select new Tuple<WorkingMemory.RecognizedActions, Guid, double>(
                                  (WorkingMemory.RecognizedActions)t.Dimension,
                                  (Guid)t.Value.AsIComparable,
                                  1.0//No significance for now.  Works for targeted actions since it will be 1 for all.
                              );
                            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") chose a working memory update action at time: " + ca_input.TimeStamp + ", has queued the requested updates, and is publishing this request");
                            InvokeEvent(new WorkingMemoryUpdateRequestedEventArgs(decisionTime, wmUpdates));
                        }
                        else if (act is GoalStructureUpdateActionChunk)
                        {
                            gsUpdates =
                              from t in act
                              where t.Dimension is GoalStructure.RecognizedActions
                              select new Tuple<GoalStructure.RecognizedActions, Guid, double>(
                                  (GoalStructure.RecognizedActions)t.Dimension,
                                  (Guid)t.Value.AsIComparable,
                                  1.0//No significance for now.  Works for targeted actions since it will be 1 for all.
                              );
                            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") chose a goal structure update action at time: " + ca_input.TimeStamp + ", and is publishing this request");
                            InvokeEvent(new GoalStructureUpdateRequestedEventArgs(decisionTime, gsUpdates));
                        }
                        else if (act is ReasoningRequestActionChunk)
                        {
                            reasoningRequest =
                              from t in act
                              where t.Dimension is NonActionCenteredSubsystem.RecognizedReasoningActions
                              select new Tuple<NonActionCenteredSubsystem.RecognizedReasoningActions, int, bool>(
                                  (NonActionCenteredSubsystem.RecognizedReasoningActions)t.Dimension,
                                  ((Tuple<int, bool>)t.Value.AsIComparable).Item1,
                                  ((Tuple<int, bool>)t.Value.AsIComparable).Item2
                              );
                            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") chose an NACS reasoning action at time: " + ca_input.TimeStamp + ", and is publishing this request");
                            // If a reasoning input filter is set, it is applied to the perceived
                            // input. Otherwise the raw input is sent.
                            InvokeEvent(new ReasoningRequestedEventArgs(decisionTime, reasoningRequest.ToArray<Tuple<NonActionCenteredSubsystem.RecognizedReasoningActions, int, bool>>(), ((riFilter != null) ? riFilter(ca_input) : ca_input)));
                        }
                        else if (act is RetrieveRequestActionChunk)
                        {
                            retrieveRequest =
                              from t in act
                              where t.Dimension is NonActionCenteredSubsystem.RecognizedRetrieveActions
                              group t by (NonActionCenteredSubsystem.RecognizedRetrieveActions)t.Dimension into d
                              select d;
                            Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The ACS (in agent " + (a != null ? a.Name : aID.ToString()) + ") chose an NACS retrieve action at time: " + ca_input.TimeStamp + ", and is publishing this request");
                            //Get rid of the outer union and one of the inner groupings.
                            //It might be the case that multiple elements are related to the same dimension via a union relationship.
                            //In that case, we just dump them all into the same requests, because there isn't a convenient way in the interface
                            //to send them seperatly.
                            foreach (IGrouping<NonActionCenteredSubsystem.RecognizedRetrieveActions, DimensionValuePair> dim in retrieveRequest)
                            {
                                // Retrieve actions other than these two cases publish nothing.
                                switch (dim.Key)
                                {
                                    case NonActionCenteredSubsystem.RecognizedRetrieveActions.GET_KNOWLEDGE:
                                        activationMask = new ActivationCollection();
                                        foreach (DimensionValuePair dimval in dim)
                                        {
                                            if (dimval.Value.AsIComparable is Guid)
                                                //'this' is never chained to, but some externals add 'World' to the chunk.  We need to get rid of it here, since the WM templates treat all entries
                                                //as mappings between buffer and associative subsystems.  In reality 'World' needs to be there to make sure the ACS doesn't get a null EM.
                                            {
                                                // A World entry stands for the whole perceived
                                                // input, so the input's activations are copied into
                                                // the mask.
                                                if ((Guid)dimval.Value.AsIComparable == DimensionValuePair.NULL_DV_PAIR.WorldID)
                                                    activationMask.AddRange(ca_input);
                                                else
                                                    activationMask.Add((Guid)dimval.Value.AsIComparable, 1.0);
                                            }
                                        }
                                        // -1 marks that no episode time is given for a knowledge
                                        // retrieval.
                                        InvokeEvent(new RetrieveRequestedEventArgs(decisionTime, dim.Key, ((rtiFilter != null) ? rtiFilter(activationMask) : activationMask), -1));
                                        break;
                                    case NonActionCenteredSubsystem.RecognizedRetrieveActions.GET_EPISODE:
                                        foreach (DimensionValuePair dimval in dim)
                                        {
                                            // Each Int64 value produces its own episode request.
                                            // Values of any other type are ignored.
                                            if (dimval.Value.AsIComparable is Int64)
                                            {
                                                InvokeEvent(new RetrieveRequestedEventArgs(decisionTime, dim.Key, null, (Int64)dimval.Value.AsIComparable));
                                            }
                                        }
                                        break;
                                }
                            }
                        }

                        // Every internal action still recommends DO_NOTHING externally, stamped at
                        // the decision time, so the outside world always gets a response to the
                        // input.
                        InvokeEvent(new ExternalActionRecommendedEventArgs(decisionTime, ExternalActionChunk.DO_NOTHING.WorldID, ca_input, false));
                    }
                    #endregion
                }
            }
            // Every pass through the loop leaves the read lock held, so this release pairs with
            // the last acquire.
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// Takes queued SensoryInformation and hands it to the choose action thread once that thread is ready for a new request.
        /// </summary>
        private void ChooseActionQueuing()
        {
            Agent a = World.GetAgent(aID);
            SensoryInformation si;

            _alocker.EnterReadLock();
            while (alive_ca)
            {
                _caqlocker.EnterWriteLock();
                si = null;
                if (caQueue.Count > 0) si = caQueue.Dequeue();

                _pemlocker.EnterReadLock();
                // Keeps waiting while nothing was dequeued, or while the dequeued input is stamped
                // before the previous decision would finish and more input is queued. Since &&
                // binds tighter than ||, a null si always waits, whatever the queue holds. With a
                // previous input at 100 and a decision time of 50, anything stamped before 150 is
                // skipped while newer input is queued.
                while (si == null || (prevEM != null && si.TimeStamp < (prevEM.RelatedSI.TimeStamp + (GetDecisionTime(prevEM.RelatedSI.TimeStamp, false)))) && caQueue.Count > 0)
                {//We want more information.  Wait until something is added.
                    _pemlocker.ExitReadLock();
                    _caqlocker.ExitWriteLock();
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The choose action queuing thread (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") is waiting for a choose action request to be queued");
                    // The shutdown lock is released before blocking, so a writer that clears
                    // alive_ca can take the lock while this thread waits on caQueueHandle.
                    _alocker.ExitReadLock();
                    caQueueHandle.WaitOne(); //--WAIT-- until something is queued
                    // Locks are taken again in the same order as at the top of the loop, queue
                    // lock before the episodic memory lock. After a break they are still held, and
                    // the two lines after the loop release them.
                    _caqlocker.EnterWriteLock();
                    _pemlocker.EnterReadLock();
                    _alocker.EnterReadLock();
                    if (!alive_ca)
                    {
                        break;
                    }
                    if (caQueue.Count > 0) si = caQueue.Dequeue();
                }
                _pemlocker.ExitReadLock();
                _caqlocker.ExitWriteLock();
                if (alive_ca)
                {
                    //Check if we have been killed
                    Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The choose action queue (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") was de-queued at time: " + si.TimeStamp);
                    Int32 sleepTime;
                    //Make sure that the choose action queuing thread doesn't get killed while waiting for the choose action thread and vice versa
                    //This could be done better by using a single read lock and checking alive_ca at different times.
                    if (caThread.ThreadState == System.Threading.ThreadState.Running)
                    {
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The choose action queuing thread (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") is waiting for the choose action handling thread to be ready");
                    }
                    _alocker.ExitReadLock();
                    // The handoff only happens once the choose action thread has set
                    // caReadyHandle, so ca_input is never replaced while a decision is in
                    // progress.
                    caReadyHandle.WaitOne(); //--WAIT-- until the choose action thread is ready for a new request --WAIT--
                    _alocker.EnterReadLock();
                    // alive_ca is checked again because it may have changed while the read lock
                    // was released during the wait.
                    if (alive_ca)
                    {
                        if (a != null && a.Parameters.IN_REAL_TIME)
                        {
                            // Waits until PERCEPTION_TIME milliseconds of real time have passed
                            // since the real moment matching the input's timestamp. If that moment
                            // is already behind, the result is zero or negative and there is no
                            // sleep.
                            sleepTime = (Int32)(a.Parameters.PERCEPTION_TIME - (Int64)DateTime.Now.Subtract(a.GetRealTimeStamp(si.TimeStamp)).TotalMilliseconds);
                            if (sleepTime > 0) Thread.Sleep(sleepTime);
                        }
                        // ca_input is written before caWaitHandle is set, so the woken thread
                        // always reads this input.
                        ca_input = si;
                        Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The choose action queuing thread (in the ACS of agent " + (a != null ? a.Name : aID.ToString()) + ") is signaling the choose action handling thread for time: " + si.TimeStamp);
                        caWaitHandle.Set();//Wake the caThread from waiting.
                    }
                }
            }
            _alocker.ExitReadLock();
        }

        /// <summary>
        /// Coordinates the learning process.
        /// </summary>
        private void PerformLearning()
        {
            _alocker.EnterReadLock();
            while (alive_l)
            {
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The learning thread (in the ACS of agent " + Agent.TryGetName(aID) + ") is waiting for a learning request to process");
                // Tells the coordinator that learning is free. This is set before the read lock is
                // released and the thread waits.
                lReadyHandle.Set();//We are now available for another learning process. This is set because we are now waiting on the lWaitHandle.
                _alocker.ExitReadLock();
                lWaitHandle.WaitOne();//--WAIT--Until the agent is ready for us to start the learning process again.
                Trace.WriteLineIf(World.LoggingSwitch.TraceVerbose, "The learning thread (in the ACS of agent " + Agent.TryGetName(aID) + ") was signaled");
                //Check that we aren't being killed
                _alocker.EnterReadLock();
                // A request whose record an earlier round for the same time stamp has already
                // used and removed is passed over. Only this thread removes records.
                if (alive_l && HasLocalEM(l_input.Time_Stamp))
                {
                    // Parameter changes scheduled for LEARNING timing are applied before this
                    // round of learning uses them.
                    ProcessParameterChanges(TimedEventArgs.Timings.LEARNING, l_input.Time_Stamp);

                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The learning thread (in the ACS of agent " + Agent.TryGetName(aID) + ") is starting the learning process for sensory information at time: " + l_input.Time_Stamp);

                    DoLearning();

                    Trace.WriteLineIf(World.LoggingSwitch.TraceInfo, "The learning thread (in the ACS of agent " + Agent.TryGetName(aID) + ") has finished learning using sensory information at time: " + l_input.Time_Stamp);
                    _lemlocker.EnterWriteLock();
                    // Drops the episodic memory tuple stored under this timestamp when the action
                    // was chosen, keeping localem bounded. This assumes localem is not null here.
                    localem.Remove(l_input.Time_Stamp);//We are done with this.
                    _lemlocker.ExitWriteLock();
                }
            }
            _alocker.ExitReadLock();
        }
    }
}
