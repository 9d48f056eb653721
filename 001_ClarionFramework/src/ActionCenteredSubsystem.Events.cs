using System;
using Clarion.Framework.Core;
using System.Collections.Generic; //5.3.3. ADDED IN REORG PROCESS

using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    public sealed partial class ActionCenteredSubsystem :
        ISubscribes<ParameterChangeRequestedEventArgs>,
        ISubscribes<SensoryInformationPerceivedEventArgs>,                      //5.3.3. ADDITION FOR SIMPLIFIED IPublishes
        ISubscribes<GoalStructureUpdatedEventArgs>,
        ISubscribes<WorkingMemoryUpdateRequestedEventArgs>,
        ISubscribes<WorkingMemoryUpdatedEventArgs>,
        ISubscribes<LearningRequestedEventArgs>,
        ISubscribes<ReasoningCompletedEventArgs>,
        ISubscribes<RetrieveCompletedEventArgs>,
        ISubscribes<TimingHoldRequestedEventArgs>,
        ISubscribes,
        IPublishes<ParameterChangeRequestedEventArgs>,
        IPublishes<WorkingMemoryUpdatedEventArgs>,
        IPublishes<WorkingMemoryUpdateRequestedEventArgs>,
        IPublishes<GoalStructureUpdateRequestedEventArgs>,
        IPublishes<ReasoningRequestedEventArgs>,
        IPublishes<RetrieveRequestedEventArgs>,
        IPublishes<TimingHoldRequestedEventArgs>,
        IPublishes<ExternalActionRecommendedEventArgs>,
        IPublishes<PerceivedSensoryInformationModifiedEventArgs>,
        IPublishes<Core.Emotion.ActionPotentialUpdatedEventArgs>,
        IPublishes,
        IDefinesAgentMetaInfo //5.3.3. ADDED IN REORG PROCESS
    {

        #region Methods

        #region General Subscribe/Unsubscribe/Timings/Available/Removed    archived from the soon-to-be-removed AbstractSubsystem and AbstractMechanism

        /// <summary>
        /// Handles a component's subscribe request. Each requested type is matched against the
        /// event types this subsystem publishes. The matching handler is attached, and the sender
        /// is told the publication timing it should expect. A requested type that matches no branch
        /// is ignored.
        /// </summary>
        private void ActionCenteredSubsystem_OnSubscribeRequested(object sender, SubscribeRequestedEventArgs e)
        {
            // This is set only by the working-memory branch. The timing-hold branch acts only when
            // that branch already ran earlier in the same request list. So the working-memory type
            // must come before TimingHoldRequestedEventArgs in e.SubscribeRequests, or no
            // frequency or hold handlers are attached.
            bool eventhandled = false;
            foreach (Type t in e.SubscribeRequests)
            {
                // IsAssignableFrom also matches subclasses of each event type. Branches are tried
                // in order and only the first match runs for each type.
                if (typeof(ParameterChangeRequestedEventArgs).IsAssignableFrom(t))
                    this.ParameterChangeRequest += ((ISubscribes<ParameterChangeRequestedEventArgs>)sender).OnEventHandler;
                else if (typeof(WorkingMemoryUpdatedEventArgs).IsAssignableFrom(t))
                {
                    this.WorkingMemoryUpdate += ((ISubscribes<WorkingMemoryUpdatedEventArgs>)sender).OnEventHandler;      //RENAMED DURING 6.2.0. UPDATE
                    // Taken as a read lock because contWMUpubs is only read here. It keeps the
                    // count from changing while the spec is built. Writers take the write lock on
                    // the same locker in the timing handler.
                    this._wulocker.EnterReadLock();
                    //*************************ADDDED**OnDemandWMPublication**in**6.2.0.**BECAUSE EVEN THOUGH WE NOW KEEP 
                    //THE WM UPDATED AT ALL TIMES, CHUNKS THAT CAN USE IT WOULD SET THEMSELVES TO GET ONDEMAND PUBS. ALSO, IT 
                    //CAN BE USEFUL TO RECEIVE PUBs OF WM VALUES ON-DEMAND.
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, WorkingMemoryUpdatedEventArgs.GeneratePublicationTimingSpec(true, ((this.contWMUpubs > 0)), false) );
                    //*************************ADDDED**OnDemandWMPublication**in**6.2.0.**BECAUSE EVEN THOUGH WE NOW KEEP 
                    this._wulocker.ExitReadLock();
                    //*************************ADDDED**in**5.3.3.**BECAUSE ONCE THE ACS SYSTEM BEGINS TO RETURN RESULTS DIRECTLY
                    //VIA THE NEED #5, (OTHER INSTANCES THAN THE NACS) THE OnDemand PUBLICATION VIA THE AbstractSubsystem WILL
                    //BECOME OBSOLETE. ALSO, THESE PARAMETERS/WM/AP UPDATES ARE NEEDED REGARDLESS OF THE IDENTITY OF THE ACS
                    //WHICH WAS JUST CONNECTED (ASSUMING NOT BEING USED IN AN EXTERNAL MANNER AS LEARNING BOT USED THEM IN 5.3.3).                   
                    eventhandled = true;
                    //*************************ADDDED**in**5.3.3.**BECAUSE ONCE THE ACS SYSTEM BEGINS TO RETURN RESULTS DIRECTLY
                }
                else if (typeof(WorkingMemoryUpdateRequestedEventArgs).IsAssignableFrom(t))
                { this.WorkingMemoryUpdateRequest += ((ISubscribes<WorkingMemoryUpdateRequestedEventArgs>)sender).OnEventHandler;
                    //*************************ADDDED**OnDemandWMPublication**in**6.2.0.**BECAUSE FOR EVEN THOUGH WE NOW KEEP           
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, WorkingMemoryUpdateRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                    //THE WM UPDATEED AT ALL TIMES, CHUNKS THAT CAN USE IT WOULD SET THEMSELVES TO GET ONDEMAND PUBS
                }
                else if (typeof(GoalStructureUpdateRequestedEventArgs).IsAssignableFrom(t))
                { this.GoalStructureUpdateRequest += ((ISubscribes<GoalStructureUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, GoalStructureUpdateRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(ReasoningRequestedEventArgs).IsAssignableFrom(t))
                { this.NACSReasoningRequest += ((ISubscribes<ReasoningRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, ReasoningRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(RetrieveRequestedEventArgs).IsAssignableFrom(t))
                { this.NACSRetrieveRequest += ((ISubscribes<RetrieveRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, RetrieveRequestedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(ExternalActionRecommendedEventArgs).IsAssignableFrom(t))
                { this.ExternalActionRecommend += ((ISubscribes<ExternalActionRecommendedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, ExternalActionRecommendedEventArgs.GeneratePublicationTimingSpec(true, true, false));
                }
                else if (typeof(PerceivedSensoryInformationModifiedEventArgs).IsAssignableFrom(t))
                { this.PerceptModification += ((ISubscribes<PerceivedSensoryInformationModifiedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, PerceivedSensoryInformationModifiedEventArgs.GeneratePublicationTimingSpec(true, false, false));
                }
                else if (typeof(Core.Emotion.ActionPotentialUpdatedEventArgs).IsAssignableFrom(t))
                { this.APModification += ((ISubscribes<Core.Emotion.ActionPotentialUpdatedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, Core.Emotion.ActionPotentialUpdatedEventArgs.GeneratePublicationTimingSpec(true, true, true));
                }
                else if (eventhandled == true && typeof(TimingHoldRequestedEventArgs).IsAssignableFrom(t)) //*************************ADDDED**in**5.3.3.**BECAUSE ONCE THE ACS SYSTEM BEGINS TO RETURN RESULTS DIRECTLY VIA THE NEED #5, (OTHER INSTANCES THAN THE NACS) THE OnDemand PUBLICATION VIA THE AbstractSubsystem WILL BECOME OBSOLETE. ALSO, THESE PARAMETERS/WM/AP UPDATES ARE NEEDED REGARDLESS OF THE IDENTITY OF THE ACS WHICH WAS JUST CONNECTED (ASSUMING NOT BEING USED IN AN EXTERNAL MANNER AS LEARNING BOT USED THEM IN 5.3.3).
                {
                    // The write lock serialises changes to these two delegate chains with the
                    // contWMUpubs updates made under the same locker. A subscriber therefore never
                    // sees a half-applied change.
                    this._wulocker.EnterWriteLock();
                    this.WorkingMemoryFrequencyUpdate += ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler;
                    // A sender that does not implement the hold interface still gets frequency
                    // updates. It just receives no timing-hold events.
                    if (sender is ISubscribes<TimingHoldRequestedEventArgs>) //6.2.0. ADDED
                        this.WMUpdateTimingHold += ((ISubscribes<TimingHoldRequestedEventArgs>)sender).OnEventHandler;
                    this._wulocker.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Handles an unsubscribe request and mirrors the subscribe handler. Each handler is
        /// detached, and the sender gets a timing spec with registration set to false. The same
        /// ordering rule applies: the timing-hold entry is honoured only if the working-memory
        /// entry came earlier in the list.
        /// </summary>
        private void ActionCenteredSubsystem_OnUnsubscribeRequested(object sender, UnsubscribeRequestedEventArgs e)
        {
            // This is set only by the working-memory branch, which gates the timing-hold branch
            // below, as in the subscribe handler.
            bool eventhandled = false;
            foreach (Type t in e.UnsubscribeRequests)
            {
                if (typeof(ParameterChangeRequestedEventArgs).IsAssignableFrom(t))
                    this.ParameterChangeRequest -= ((ISubscribes<ParameterChangeRequestedEventArgs>)sender).OnEventHandler;
                else if (typeof(WorkingMemoryUpdatedEventArgs).IsAssignableFrom(t))
                {
                    // Removing a handler that was never attached is a no-op for C# delegates, so a
                    // repeated unsubscribe does not throw here.
                    this.WorkingMemoryUpdate -= ((ISubscribes<WorkingMemoryUpdatedEventArgs>)sender).OnEventHandler;          //RENAMED DURING 6.2.0. UPDATE.
                    // Only a read lock is needed, because contWMUpubs is only read while the
                    // outgoing spec is built.
                    this._wulocker.EnterReadLock();
                    //*************************ADDDED**OnDemandWMPublication**in**6.2.0.**BECAUSE EVEN THOUGH WE NOW KEEP 
                    //THE WM UPDATED AT ALL TIMES, CHUNKS THAT CAN USE IT WOULD SET THEMSELVES TO GET ONDEMAND PUBS. ALSO, IT 
                    //CAN BE USEFUL TO RECEIVE PUBs OF WM VALUES ON-DEMAND.
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, WorkingMemoryUpdatedEventArgs.GeneratePublicationTimingSpec(false, (this.contWMUpubs>0), false) );
                    //*************************ADDDED**OnDemandWMPublication**in**6.2.0.**BECAUSE EVEN THOUGH WE NOW KEEP 
                    this._wulocker.ExitReadLock();
                    //*************************ADDDED**in**5.3.3.**BECAUSE ONCE THE ACS SYSTEM BEGINS TO RETURN RESULTS DIRECTLY
                    //VIA THE NEED #5, (OTHER INSTANCES THAN THE NACS) THE OnDemand PUBLICATION VIA THE AbstractSubsystem WILL
                    //BECOME OBSOLETE. ALSO, THESE PARAMETERS/WM/AP UPDATES ARE NEEDED REGARDLESS OF THE IDENTITY OF THE ACS
                    //WHICH WAS JUST CONNECTED (ASSUMING NOT BEING USED IN AN EXTERNAL MANNER AS LEARNING BOT USED THEM IN 5.3.3).
                    eventhandled = true;
                    //*************************ADDDED**in**5.3.3.**BECAUSE ONCE THE ACS SYSTEM BEGINS TO RETURN RESULTS DIRECTLY
                }
                else if (typeof(WorkingMemoryUpdateRequestedEventArgs).IsAssignableFrom(t))
                { this.WorkingMemoryUpdateRequest -= ((ISubscribes<WorkingMemoryUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, WorkingMemoryUpdateRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(GoalStructureUpdateRequestedEventArgs).IsAssignableFrom(t))
                { this.GoalStructureUpdateRequest -= ((ISubscribes<GoalStructureUpdateRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, GoalStructureUpdateRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(ReasoningRequestedEventArgs).IsAssignableFrom(t))
                { this.NACSReasoningRequest -= ((ISubscribes<ReasoningRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, ReasoningRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(RetrieveRequestedEventArgs).IsAssignableFrom(t))
                { this.NACSRetrieveRequest -= ((ISubscribes<RetrieveRequestedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, RetrieveRequestedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(ExternalActionRecommendedEventArgs).IsAssignableFrom(t))
                { this.ExternalActionRecommend -= ((ISubscribes<ExternalActionRecommendedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, ExternalActionRecommendedEventArgs.GeneratePublicationTimingSpec(false, true, false));
                }
                else if (typeof(PerceivedSensoryInformationModifiedEventArgs).IsAssignableFrom(t))
                { this.PerceptModification -= ((ISubscribes<PerceivedSensoryInformationModifiedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, PerceivedSensoryInformationModifiedEventArgs.GeneratePublicationTimingSpec(false, false, false));
                }
                else if (typeof(Core.Emotion.ActionPotentialUpdatedEventArgs).IsAssignableFrom(t))
                { this.APModification -= ((ISubscribes<Core.Emotion.ActionPotentialUpdatedEventArgs>)sender).OnEventHandler;
                    ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler(this, Core.Emotion.ActionPotentialUpdatedEventArgs.GeneratePublicationTimingSpec(false, true, true));
                }
                else if (eventhandled == true && typeof(TimingHoldRequestedEventArgs).IsAssignableFrom(t))
                {
                    // This uses the same locker as the subscribe path and the timing handler. That
                    // keeps detaching ordered with count changes.
                    this._wulocker.EnterWriteLock();
                    this.WorkingMemoryFrequencyUpdate -= ((ISubscribes)sender).PublicationTimingsSpecifiedEventHandler;
                    // This check mirrors the subscribe path, so only senders that were given a
                    // hold handler have one removed.
                    if (sender is ISubscribes<TimingHoldRequestedEventArgs>) //6.2.0. ADDED
                        this.WMUpdateTimingHold -= ((ISubscribes<TimingHoldRequestedEventArgs>)sender).OnEventHandler;
                    this._wulocker.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Publishes to every listener without waiting. This method returns before any listener has
        /// run. Listeners may run concurrently and in any order.
        /// </summary>
        public void InvokeEvent(ParameterChangeRequestedEventArgs e)
        {
            // The field is read once into a local. A concurrent unsubscribe between the null check
            // and GetInvocationList then cannot leave it null partway through.
            var temp = ParameterChangeRequest;
            if (temp != null)
            {
                EventHandler<ParameterChangeRequestedEventArgs> handler;
                // Each target is invoked on its own because BeginInvoke on a delegate with more
                // than one target throws an ArgumentException.
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<ParameterChangeRequestedEventArgs>)invocationList[i];
                    // The handler is passed as the async state so the callback can call EndInvoke
                    // on it. EndInvoke releases the async call's resources, and any exception the
                    // listener threw is rethrown there, on the callback's thread.
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<ParameterChangeRequestedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// This follows the same fire-and-forget pattern as the parameter-change publisher, applied
        /// to working-memory-updated events.
        /// </summary>
        public void InvokeEvent(WorkingMemoryUpdatedEventArgs e)
        {
            // The field is copied to a local for the same race reason as the other publishers.
            var temp = WorkingMemoryUpdate;
            if (temp != null)
            {
                EventHandler<WorkingMemoryUpdatedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<WorkingMemoryUpdatedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<WorkingMemoryUpdatedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }


        /// <summary>
        /// Same asynchronous per-target dispatch, for working-memory update requests.
        /// </summary>
        public void InvokeEvent(WorkingMemoryUpdateRequestedEventArgs e)
        {
            var temp = WorkingMemoryUpdateRequest;
            if (temp != null)
            {
                EventHandler<WorkingMemoryUpdateRequestedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<WorkingMemoryUpdateRequestedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<WorkingMemoryUpdateRequestedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// Same asynchronous per-target dispatch, for goal-structure update requests.
        /// </summary>
        public void InvokeEvent(GoalStructureUpdateRequestedEventArgs e)
        {
            var temp = GoalStructureUpdateRequest;
            if (temp != null)
            {
                EventHandler<GoalStructureUpdateRequestedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<GoalStructureUpdateRequestedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<GoalStructureUpdateRequestedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// Same asynchronous per-target dispatch, for reasoning requests.
        /// </summary>
        public void InvokeEvent(ReasoningRequestedEventArgs e)
        {
            var temp = NACSReasoningRequest;
            if (temp != null)
            {
                EventHandler<ReasoningRequestedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<ReasoningRequestedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<ReasoningRequestedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }


        /// <summary>
        /// Same asynchronous per-target dispatch, for retrieve requests.
        /// </summary>
        public void InvokeEvent(RetrieveRequestedEventArgs e)
        {
            var temp = NACSRetrieveRequest;
            if (temp != null)
            {
                EventHandler<RetrieveRequestedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<RetrieveRequestedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<RetrieveRequestedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// Same asynchronous per-target dispatch, for external action recommendations.
        /// </summary>
        public void InvokeEvent(ExternalActionRecommendedEventArgs e)
        {
            var temp = ExternalActionRecommend;
            if (temp != null)
            {
                EventHandler<ExternalActionRecommendedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<ExternalActionRecommendedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<ExternalActionRecommendedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// Same asynchronous per-target dispatch, for perceived sensory information changes.
        /// </summary>
        public void InvokeEvent(PerceivedSensoryInformationModifiedEventArgs e)
        {
            var temp = PerceptModification;
            if (temp != null)
            {
                EventHandler<PerceivedSensoryInformationModifiedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<PerceivedSensoryInformationModifiedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<PerceivedSensoryInformationModifiedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// Same asynchronous per-target dispatch, for action potential updates.
        /// </summary>
        public void InvokeEvent(Core.Emotion.ActionPotentialUpdatedEventArgs e)
        {
            var temp = APModification;
            if (temp != null)
            {
                EventHandler<Core.Emotion.ActionPotentialUpdatedEventArgs> handler;
                Delegate[] invocationList = temp.GetInvocationList();

                for (int i = 0; i < invocationList.Length; i++)
                {
                    handler = (EventHandler<Core.Emotion.ActionPotentialUpdatedEventArgs>)invocationList[i];
                    handler.BeginInvoke(
                        this,
                        e,
                        (y) => { ((EventHandler<Core.Emotion.ActionPotentialUpdatedEventArgs>)y.AsyncState).EndInvoke(y); }
                        , handler
                    );
                }
            }
        }

        /// <summary>
        /// Unlike the other publishers, this one is synchronous. Hold listeners run on the caller's
        /// thread before this method returns, and an exception from a listener reaches the caller.
        /// </summary>
        public void InvokeEvent(TimingHoldRequestedEventArgs e)
        {
            // The channel is read once into a local, so a listener leaving between the check
            // and the call cannot leave it null. A hold with no listeners does nothing.
            var temp = this.WMUpdateTimingHold;
            if (temp != null)
            {
                temp(this, e);
            }
        }


        //SWITCHED OVER FOR ALL OTHER timings AT 6.2.0 to the following regime/architecture/algorithm
        private void ActionCenteredSubsystem_OnPublicationTimingSpecified(object sender, PublicationTimingsSpecifiedEventArgs e)
        {
            //*************************************CHANGED DURING 6.2.0. ******************THREE CHANGES
            //1 - we switched from the IAsyncResult AddWaitPublisher syntax to requiring calls in BOTH directions...
              //each chunk must now tell it's associated ACS whether it wants to publish wait AND then whether continuous...
              //this change allows a greater level of control, making it possible that some publishers would be waiting without even knowing it.
            //2 - changed so that {true, true, true} as for learning and ap update is seen as a literal wait for a response...
              //prior it was assumed a response was always continuously going to be there...this now allows assumptions again at WM, perceived SI...
              //...while allowing learning to be a literal wait...which is what we need so that we chunks can see the wminputs that led to rules...
              //...and the ACS can see the wminputs in the response that led to the learning.
            //3 - special additional modifictions in the BOTTOM portion of this that relate to opening and closing a WAIT FOR UPDATE cycle for WM...
              //...in a second set of WaitPublishers that have to do with when the WM is sure to have gotten updated...
            foreach (PublicationTimingsSpecifiedEventArgs.TimingSpecificationTuple tup in e.Specifications)
            {
                //*************************************HANDLE WAIT CHANGES FIRST***********************************
                    if (tup.EventType == typeof(ParameterChangeRequestedEventArgs) || tup.EventType == typeof(SensoryInformationPerceivedEventArgs) || tup.EventType == typeof(GoalStructureUpdatedEventArgs) || tup.EventType == typeof(LearningRequestedEventArgs) || tup.EventType == typeof(WorkingMemoryUpdatedEventArgs) )      
                    {
                        // For these event types, only these three timings affect the wait
                        // publishers. A spec with any other timing is ignored.
                        if (tup.Timing == Clarion.Framework.Core.TimedEventArgs.Timings.CHOOSE_ACTION || tup.Timing == Clarion.Framework.Core.TimedEventArgs.Timings.LEARNING || tup.Timing == Clarion.Framework.Core.TimedEventArgs.Timings.ACTION_POTENTIAL)    
                            {
                                // The registered flag decides between adding and removing. A
                                // removal for a publisher that was never added is a no-op inside
                                // RemoveWaitPublisher.
                                if (tup.IsRegistered)    
                                    AddWaitPublisher((IPublishes)sender, tup.Timing, tup.IsContinuous, tup.WaitAtStart);  
                                else    
                                    RemoveWaitPublisher((IPublishes)sender, tup.Timing);    
                            }  
                    }
                    else if ( (tup.EventType ==  typeof(WorkingMemoryUpdateRequestedEventArgs) || tup.EventType == typeof(ReasoningCompletedEventArgs) || (tup.EventType == typeof(RetrieveCompletedEventArgs))) && tup.Timing == Clarion.Framework.Core.TimedEventArgs.Timings.WM_UPDATE)
                    {
                        // A write lock is taken because contWMUpubs is changed here, and readers
                        // in the subscribe paths use the read side of this locker.
                        this._wulocker.EnterWriteLock();
                        //*************************ADDDED**HOLDING**in**5.3.3**FROM**SUBSYSTEM**(uses the WaitPublishers -- for the NACS to handle this now)
                        bool performtriggeroutputpublishing = false;
                        // Only a continuous registration changes contWMUpubs. A one-off
                        // registration adds a wait publisher but leaves the count alone.
                        if (tup.IsRegistered)
                        {
                            // This lock is nested: AddWaitPublisher takes _wlocker while _wulocker
                            // is held. Any other path that takes both must use the same order.
                            AddWaitPublisher( (IPublishes)sender, tup.Timing, tup.IsContinuous, tup.WaitAtStart);
                            if (tup.IsContinuous)
                            {
                                // Only the 0 to 1 step triggers a republish. For example, with two
                                // continuous registrations the count goes 0, 1, 2, and subscribers
                                // are told once, at the first.
                                if (this.contWMUpubs == 0) performtriggeroutputpublishing = true;
                                this.contWMUpubs++;
                            }
                        }
                        else 
                        { 
                            // Removal also runs while _wulocker is held, in the same lock order as
                            // the add path.
                            RemoveWaitPublisher((IPublishes)sender, tup.Timing);
                            if (tup.IsContinuous)
                            {
                                // This assumes each continuous removal matches an earlier
                                // continuous add. It does no range check, so an unmatched removal
                                // takes the count below zero.
                                this.contWMUpubs--;
                                // Only the 1 to 0 step triggers a republish. For example, with
                                // counts 2, 1, 0, subscribers are told once, at the last removal.
                                if (this.contWMUpubs == 0) performtriggeroutputpublishing = true;
                            }
                        }
                        // The republish happens only when the continuous state actually flipped
                        // and someone is listening.
                        if (performtriggeroutputpublishing==true && this.WorkingMemoryFrequencyUpdate != null)
                        {
                            // This sends the flags of the spec that caused the flip. The
                            // working-memory and perceived-input subscribers therefore see the
                            // same continuous state.
                            this.WorkingMemoryFrequencyUpdate(this, WorkingMemoryUpdatedEventArgs.GeneratePublicationTimingSpec(tup.IsRegistered, tup.IsContinuous, tup.WaitAtStart));
                            this.WorkingMemoryFrequencyUpdate(this, PerceivedSensoryInformationModifiedEventArgs.GeneratePublicationTimingSpec(tup.IsRegistered, tup.IsContinuous, tup.WaitAtStart));
                        }
                        
                        //*************************ADDDED**HOLDING**in**5.3.3**FROM**SUBSYSTEM**(uses the WaitPublishers -- for the NACS to handle this now)
                        this._wulocker.ExitWriteLock();
                    }
                }
        }



        /// <summary>
        /// When a publisher of any event this subsystem consumes appears, it asks that publisher
        /// for the full list of consumed types, not just the ones it offers. The publisher decides
        /// which of them it can honour.
        /// </summary>
        private void ActionCenteredSubsystem_OnPublisherAvailable(object sender, PublisherAvailableEventArgs e)
        {
            // This is an is-test on the interfaces, so one sender implementing several of them
            // still gets only a single request.
            if (sender is IPublishes<ParameterChangeRequestedEventArgs> ||
                sender is IPublishes<SensoryInformationPerceivedEventArgs> ||
                sender is IPublishes<GoalStructureUpdatedEventArgs> ||
                sender is IPublishes<WorkingMemoryUpdateRequestedEventArgs> ||
                sender is IPublishes<ReasoningCompletedEventArgs> ||
                sender is IPublishes<RetrieveCompletedEventArgs> ||
                sender is IPublishes<LearningRequestedEventArgs> ||
                sender is IPublishes<TimingHoldRequestedEventArgs> )
            {
                ((IPublishes)sender).SubscribeRequestedEventHandler(this, new SubscribeRequestedEventArgs(new Type[] {
                        typeof(ParameterChangeRequestedEventArgs),
                        typeof(SensoryInformationPerceivedEventArgs),
                        typeof(GoalStructureUpdatedEventArgs),
                        typeof(WorkingMemoryUpdateRequestedEventArgs),
                        typeof(ReasoningCompletedEventArgs),
                        typeof(RetrieveCompletedEventArgs),
                        typeof(LearningRequestedEventArgs),
                        typeof(TimingHoldRequestedEventArgs)
                }));
            }
        }

        /// <summary>
        /// This mirrors the publisher-available handler. The whole consumed list is unsubscribed
        /// from any publisher that offered one of these events.
        /// </summary>
        private void ActionCenteredSubsystem_OnPublisherRemoved(object sender, PublisherRemovedEventArgs e)
        {
            if (sender is IPublishes<ParameterChangeRequestedEventArgs> ||
                sender is IPublishes<SensoryInformationPerceivedEventArgs> ||
                sender is IPublishes<GoalStructureUpdatedEventArgs> ||
                sender is IPublishes<WorkingMemoryUpdateRequestedEventArgs> ||
                sender is IPublishes<ReasoningCompletedEventArgs> ||
                sender is IPublishes<RetrieveCompletedEventArgs> ||
                sender is IPublishes<LearningRequestedEventArgs> ||
                sender is IPublishes<TimingHoldRequestedEventArgs> )
            {
                ((IPublishes)sender).UnsubscribeRequestedEventHandler(this, new UnsubscribeRequestedEventArgs(new Type[] {
                        typeof(ParameterChangeRequestedEventArgs),
                        typeof(SensoryInformationPerceivedEventArgs),
                        typeof(GoalStructureUpdatedEventArgs),
                        typeof(WorkingMemoryUpdateRequestedEventArgs),
                        typeof(ReasoningCompletedEventArgs),
                        typeof(RetrieveCompletedEventArgs),
                        typeof(LearningRequestedEventArgs),
                        typeof(TimingHoldRequestedEventArgs)
                }));
            }
        }

        #endregion


        #region WaitPublisher Handling

        ///<summary>
        ///Adds a publisher to the wait publishers list for the specified timing.
        ///</summary>
        private void AddWaitPublisher(IPublishes p, Core.TimedEventArgs.Timings timing, bool isContinuous, bool waitAtStart)
        {
            // _wlocker guards WaitPublishers. The inner dictionary for a timing is created on
            // first use and removed again when it becomes empty.
            this._wlocker.EnterWriteLock();
            //ADDED DURING 6.2.0. TO BE ABLE TO SUPPORT ACS's THAT HAVE CLICKED UP TO CONTINUOUS CALLS WITHIN THIS CONSTRUCT (new one at top).
            if (!this.WaitPublishers.ContainsKey(timing))
                this.WaitPublishers.Add(timing, new Dictionary<IPublishes, Core.WaitPublisherTuple>());
            // There is one tuple per publisher per timing. Repeated registrations reuse the same
            // tuple and only adjust its counters.
            if (!this.WaitPublishers[timing].ContainsKey(p))
                this.WaitPublishers[timing].Add(p, new Core.WaitPublisherTuple());
            // Each continuous registration adds one to the tuple's continuous counter.
            // RemoveWaitPublisher takes one away for each removal while IsContinuous holds.
            if (isContinuous) { this.WaitPublishers[timing][p].AddContinuousWaitPublisherCounter(); } 
            // A registration that waits at start passes -1 to IncrementCount on the same tuple.
            if (waitAtStart) { this.WaitPublishers[timing][p].IncrementCount(-1); }
            this._wlocker.ExitWriteLock();
        }

        /// <summary>
        /// Undoes one registration of a publisher for a timing. The entry is dropped only once its
        /// tuple reports that it can be removed.
        /// </summary>
        private void RemoveWaitPublisher(IPublishes p, Core.TimedEventArgs.Timings timing)
        {
            // This is the same lock as AddWaitPublisher, so an add and a remove for one publisher
            // cannot interleave.
            this._wlocker.EnterWriteLock();
            // An unknown timing, or a publisher not seen under that timing, makes this call a
            // no-op rather than an error.
            if (this.WaitPublishers.ContainsKey(timing) && this.WaitPublishers[timing].ContainsKey(p)) //added the second ACS to just run ones that we know we have seen in this ACSTheme already (added during 6.2.0. to be able to handle all the new timing types (now that we're clicking up to Continuous calls)
            {
                // Only one continuous reference is released per call. A publisher registered
                // continuously twice needs two removals.
                if (this.WaitPublishers[timing][p].IsContinuous) { this.WaitPublishers[timing][p].RemoveContinuousWaitPublisherCounter();}
                // While IsRemovable is false, the tuple stays in place with its reduced counters.
                if (this.WaitPublishers[timing][p].IsRemovable)
                {
                    // Once the last publisher under a timing is gone, the timing key is removed
                    // too. ContainsKey on WaitPublishers therefore reflects only timings that
                    // still have publishers.
                    this.WaitPublishers[timing].Remove(p);
                    if (this.WaitPublishers[timing].Count == 0)
                        this.WaitPublishers.Remove(timing);
                }
            }
            // This lock is released on every path, because nothing between the enter and exit
            // returns early.
            this._wlocker.ExitWriteLock();
        }


        #endregion

        #endregion
    }
}
