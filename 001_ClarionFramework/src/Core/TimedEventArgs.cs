using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A component that receives events of type T.
    /// </summary>
    public interface ISubscribes<T> where T : EventArgs
    {
        EventHandler<T> OnEventHandler { get; }
    }

    /// <summary>
    /// A component that receives events: it learns of publishers and of the timing of what they
    /// publish.
    /// </summary>
    public interface ISubscribes
    {
        EventHandler<PublicationTimingsSpecifiedEventArgs> PublicationTimingsSpecifiedEventHandler { get; }
        EventHandler<PublisherAvailableEventArgs> PublisherAvailableEventHandler { get; }
        EventHandler<PublisherRemovedEventArgs> PublisherRemovedEventHandler { get; }
    }

    /// <summary>
    /// A component that publishes events of type T.
    /// </summary>
    public interface IPublishes<T> where T : EventArgs { }

    /// <summary>
    /// A component that publishes events: subscribers ask it to subscribe and unsubscribe them.
    /// </summary>
    public interface IPublishes
    {
        EventHandler<SubscribeRequestedEventArgs> SubscribeRequestedEventHandler { get; }
        EventHandler<UnsubscribeRequestedEventArgs> UnsubscribeRequestedEventHandler { get; }
    }

    /// <summary>
    /// An internal that defines world objects as meta information of its agent.
    /// </summary>
    public interface IDefinesAgentMetaInfo
    {
        IWorldObject[] MetaInfo { get; }
    }

    /// <summary>
    /// An event stamped with a time, and the timings (the steps of a cycle) it precedes: a
    /// subscriber holds each of those steps for a time stamp until the publishers it waits for
    /// have published for it.
    /// </summary>
    public abstract class TimedEventArgs : EventArgs
    {
        public enum Timings { NOW, PERCEPTION, CHOOSE_ACTION, LEARNING, ACTION_POTENTIAL, WM_UPDATE, EXTERNAL_ACTION_DELIVERY }

        /// <summary>
        /// The timings each kind of event precedes.
        /// </summary>
        private static readonly Dictionary<Type, Timings[]> precedence = new Dictionary<Type, Timings[]>
        {
            { typeof(SensoryInformationPerceivedEventArgs), new[] { Timings.CHOOSE_ACTION } },
            { typeof(GoalStructureUpdatedEventArgs), new[] { Timings.CHOOSE_ACTION } },
            { typeof(WorkingMemoryUpdatedEventArgs), new[] { Timings.CHOOSE_ACTION } },
            { typeof(LearningRequestedEventArgs), new[] { Timings.LEARNING } },
            { typeof(ExternalActionRecommendedEventArgs), new[] { Timings.EXTERNAL_ACTION_DELIVERY } },
            { typeof(PerceivedSensoryInformationModifiedEventArgs), new[] { Timings.PERCEPTION } },
            { typeof(Emotion.ActionPotentialUpdatedEventArgs), new[] { Timings.ACTION_POTENTIAL } },
            { typeof(WorkingMemoryUpdateRequestedEventArgs), new[] { Timings.WM_UPDATE } },
            { typeof(ReasoningCompletedEventArgs), new[] { Timings.WM_UPDATE } },
            { typeof(RetrieveCompletedEventArgs), new[] { Timings.WM_UPDATE } }
        };

        private readonly long ts;
        private readonly Timings[] precedes;

        protected TimedEventArgs(long timeStamp, params Timings[] precedes)
        {
            ts = timeStamp;
            this.precedes = (precedes != null && precedes.Length > 0) ? precedes : Precedence(GetType());
        }

        public long TimeStamp { get { return ts; } }

        public Timings[] Precedes { get { return precedes; } }

        private static Timings[] Precedence(Type t)
        {
            Timings[] p;
            return precedence.TryGetValue(t, out p) ? p : new Timings[0];
        }

        /// <summary>
        /// The timing specification a publisher of events of type t sends a subscriber: one tuple
        /// for each timing those events precede.
        /// </summary>
        protected static PublicationTimingsSpecifiedEventArgs GenerateSpec(Type t, bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return new PublicationTimingsSpecifiedEventArgs(Precedence(t).Select(p =>
                new PublicationTimingsSpecifiedEventArgs.TimingSpecificationTuple(t, p, isRegistered, isContinuous, waitAtStart)));
        }
    }

    /// <summary>
    /// Tells a subscriber the timings of a publisher's events: whether it is registered to wait
    /// for them, whether they come for every time stamp (continuous) and whether the first one is
    /// awaited.
    /// </summary>
    public class PublicationTimingsSpecifiedEventArgs : EventArgs
    {
        public class TimingSpecificationTuple
        {
            public TimingSpecificationTuple(Type eventType, TimedEventArgs.Timings timing, bool isRegistered, bool isContinuous, bool waitAtStart)
            {
                EventType = eventType;
                Timing = timing;
                IsRegistered = isRegistered;
                IsContinuous = isContinuous;
                WaitAtStart = waitAtStart;
            }

            public Type EventType { get; private set; }
            public TimedEventArgs.Timings Timing { get; private set; }
            public bool IsRegistered { get; private set; }
            public bool IsContinuous { get; private set; }
            public bool WaitAtStart { get; private set; }
        }

        private readonly List<TimingSpecificationTuple> specs;

        public PublicationTimingsSpecifiedEventArgs(IEnumerable<TimingSpecificationTuple> specifications)
        {
            specs = specifications.ToList();
        }

        public IEnumerable<TimingSpecificationTuple> Specifications { get { return specs; } }
    }

    public class PublisherAvailableEventArgs : EventArgs { }

    public class PublisherRemovedEventArgs : EventArgs { }

    public class SubscribeRequestedEventArgs : EventArgs
    {
        private readonly Type[] requests;

        public SubscribeRequestedEventArgs(params Type[] requests)
        {
            this.requests = requests;
        }

        public IEnumerable<Type> SubscribeRequests { get { return requests; } }
    }

    public class UnsubscribeRequestedEventArgs : EventArgs
    {
        private readonly Type[] requests;

        public UnsubscribeRequestedEventArgs(params Type[] requests)
        {
            this.requests = requests;
        }

        public IEnumerable<Type> UnsubscribeRequests { get { return requests; } }
    }

    /// <summary>
    /// What a subscriber holds for one publisher and timing: the number of continuous
    /// registrations (a continuous publisher holds every time stamp until it publishes for it)
    /// and the holds added and released for each time stamp, -1 standing for the first time
    /// stamp to come.
    /// </summary>
    public class WaitPublisherTuple
    {
        private int continuous;
        private readonly Dictionary<long, int> counts = new Dictionary<long, int>();

        public void AddContinuousWaitPublisherCounter()
        {
            continuous++;
        }

        public void RemoveContinuousWaitPublisherCounter()
        {
            continuous--;
        }

        public void IncrementCount(long timeStamp)
        {
            Change(timeStamp, 1);
        }

        public void DecrementCount(long timeStamp)
        {
            Change(timeStamp, -1);
        }

        private void Change(long timeStamp, int by)
        {
            int c;
            counts.TryGetValue(timeStamp, out c);
            counts[timeStamp] = c + by;
        }

        /// <summary>
        /// The holds left on a time stamp. A hold on the first time stamp counts only for a
        /// publisher that is not continuous, since a continuous one holds it anyway.
        /// </summary>
        public int Count(long timeStamp)
        {
            int c, start;
            counts.TryGetValue(timeStamp, out c);
            counts.TryGetValue(-1, out start);
            return continuous + c + (IsContinuous ? 0 : start);
        }

        /// <summary>
        /// Forgets the holds on every time stamp up to this one.
        /// </summary>
        public void Reset(long timeStamp)
        {
            foreach (long k in counts.Keys.Where(k => k <= timeStamp).ToList())
                counts.Remove(k);
        }

        public bool IsContinuous { get { return continuous > 0; } }

        public bool IsRemovable { get { return continuous <= 0 && counts.Values.All(c => c <= 0); } }
    }
}
