/*
 * Declares the serialized and runtime state of one part of a partial class that subscribes to, and
 * publishes, the event-argument types listed in its interfaces. Only the three fields marked
 * DataMember belong to the data contract; all other fields are runtime state and are not
 * persisted. Most of that runtime state comes in four parallel groups, prefixed ca, wm, l and ap.
 * Each group has a worker thread, a queue thread, a Queue with its own lock and three
 * AutoResetEvents, and most groups also have a long-keyed hold map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Threading;
using Clarion.Framework.Core;
using Clarion.Framework.Core.Emotion;
using Clarion.Framework.Templates;

// ReSharper disable once CheckNamespace
namespace Clarion.Framework
{
    [DataContract(Namespace = "CLARIONLibrary")]
    public sealed partial class ActionCenteredSubsystem :
        ISubscribes<ParameterChangeRequestedEventArgs>,
        ISubscribes<SensoryInformationPerceivedEventArgs>,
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
        IPublishes<ActionPotentialUpdatedEventArgs>,
        IPublishes,
        IDefinesAgentMetaInfo
    {
        /// <summary>
        /// Serialized under the contract name "AgentID", not the field name, so renaming the field
        /// is harmless but changing Name breaks reading previously stored data.
        /// </summary>
        [DataMember(Name = "AgentID")]
        private Guid aID;
        /// <summary>
        /// readonly fixes the reference after construction, although DataContractSerializer still
        /// assigns it during deserialization because it does not run constructors.
        /// </summary>
        [DataMember(Name = "LocalParameterSettings")]
        private readonly ActionCenteredSubsystemParameters l_p;
        [DataMember(Name = "WorkingMemory")]
        private WorkingMemory wm;

        /// <summary>
        /// SortedDictionary enumerates in ascending key order, so the entry with the smallest long
        /// key is visited first. This field is not a DataMember, so after deserialization it and
        /// the other unmarked fields stay at their defaults until assigned again.
        /// </summary>
        private SortedDictionary<long, SensoryInformation> ca_hold;
        private SortedDictionary<long, ActivationCollection> caAdd_hold;
        private SortedDictionary<long, HashSet<Guid>> caRemove_hold;
        /// <summary>
        /// ReaderWriterLockSlim allows many concurrent readers or a single writer, and by default
        /// it is not recursive: a thread that already holds it and tries to take it again gets an
        /// exception.
        /// </summary>
        private ReaderWriterLockSlim _cahlocker;
        private SensoryInformation ca_input;

        private SortedDictionary<long, SensoryInformation> ap_hold;
        private SortedDictionary<long, HashSet<Guid>> apRemove_hold;
        private ReaderWriterLockSlim _aphlocker;
        private SensoryInformation ap_input;

        private LocalEpisodicMemoryTuple prevEM;
        private ReaderWriterLockSlim _pemlocker;

        private LearningTuple l_input;
        private SortedDictionary<long, LearningTuple> l_hold;
        private ReaderWriterLockSlim _lhlocker;

        private WorkingMemoryUpdateRequestedEventArgs wm_input;
        private SortedDictionary<long, WorkingMemoryUpdateRequestedEventArgs> wm_hold;
        private ReaderWriterLockSlim _wmhlocker;

        private int del_count;
        private Random aRand;

        private bool alive_ca;
        private bool alive_l;
        private bool alive_wm;
        private bool alive_d;
        private bool alive_ap;
        private bool dying;

        /// <summary>
        /// ManualResetEventSlim stays signaled until Reset and releases every waiter, unlike the
        /// AutoResetEvents below.
        /// </summary>
        private Dictionary<long, ManualResetEventSlim> pWaitHandle;

        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then resets itself. Two Sets
        /// with no waiter in between therefore count as only one signal.
        /// </summary>
        private Thread caThread;
        private Thread caQueueThread;
        private Queue<SensoryInformation> caQueue;
        private ReaderWriterLockSlim _caqlocker;
        private AutoResetEvent caWaitHandle;
        private AutoResetEvent caQueueHandle;
        private AutoResetEvent caReadyHandle;

        private Thread wmThread;
        private Thread wmQueueThread;
        private Queue<WorkingMemoryUpdateRequestedEventArgs> wmQueue;
        private ReaderWriterLockSlim _wmqlocker;
        private AutoResetEvent wmWaitHandle;
        private AutoResetEvent wmQueueHandle;
        private AutoResetEvent wmReadyHandle;

        /// <summary>
        /// The learning group has a third thread, delThread, and an extra handle, delWaitHandle,
        /// beside its worker and queue threads.
        /// </summary>
        private Thread lThread;
        private Thread lQueueThread;
        private Thread delThread;
        private Queue<LearningTuple> lQueue;
        private ReaderWriterLockSlim _lqlocker;
        private AutoResetEvent lWaitHandle;
        private AutoResetEvent lQueueHandle;
        private AutoResetEvent lReadyHandle;
        private AutoResetEvent delWaitHandle;

        /// <summary>
        /// Unlike the SortedDictionary holds, this Dictionary gives no key ordering when
        /// enumerated. It has its own lock, separate from the hold and queue locks.
        /// </summary>
        private Dictionary<long, LocalEpisodicMemoryTuple> localem;
        private ReaderWriterLockSlim _lemlocker;

        private Thread apThread;
        private Thread apQueueThread;
        private Queue<SensoryInformation> apQueue;
        private ReaderWriterLockSlim _apqlocker;
        private AutoResetEvent apWaitHandle;
        private AutoResetEvent apQueueHandle;
        private AutoResetEvent apReadyHandle;

        private int contWMUpubs;

        private event EventHandler<WorkingMemoryUpdatedEventArgs> WorkingMemoryUpdate;

        private event EventHandler<WorkingMemoryUpdateRequestedEventArgs> WorkingMemoryUpdateRequest;

        private event EventHandler<PublicationTimingsSpecifiedEventArgs> WorkingMemoryFrequencyUpdate;

        private event EventHandler<GoalStructureUpdateRequestedEventArgs> GoalStructureUpdateRequest;

        private event EventHandler<ReasoningRequestedEventArgs> NACSReasoningRequest;

        private event EventHandler<RetrieveRequestedEventArgs> NACSRetrieveRequest;

        private event EventHandler<ExternalActionRecommendedEventArgs> ExternalActionRecommend;
    }

}
