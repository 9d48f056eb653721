/*
 * Defines the event arguments that an agent's components pass to one another. Some ask for work:
 * parameter changes, goal structure and working memory updates, learning, reasoning, retrieval and
 * timing holds. Others report what happened: perception, updates, recommended and chosen actions.
 * Every type derives from TimedEventArgs, whose constructor, when given no timings, looks up the
 * event's runtime type in its precedence table to decide which steps of the cycle the event holds.
 * Most types also offer a static GeneratePublicationTimingSpec, which a publisher sends to
 * subscribers and which holds one tuple for each timing the type precedes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// Asks the target to change some of its parameters.
    /// </summary>
    public class ParameterChangeRequestedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// Kept as the array passed in rather than copied, unlike the action lists below, so
        /// Parameters shows any later change the caller makes to that array.
        /// </summary>
        private readonly ParameterTuple[] pars;

        /// <summary>
        /// No timings reach the base constructor and the precedence table has no entry for this
        /// type, so Precedes is empty and the event holds no step of the cycle.
        /// </summary>
        public ParameterChangeRequestedEventArgs(long timeStamp, object target, params ParameterTuple[] parameters) : base(timeStamp)
        {
            Target = target;
            pars = parameters;
        }

        public object Target { get; private set; }

        public IEnumerable<ParameterTuple> Parameters { get { return pars; } }
    }

    /// <summary>
    /// An agent perceived sensory information.
    /// </summary>
    public class SensoryInformationPerceivedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// The time stamp comes from the sensory information, so si must not be null. The event
        /// precedes CHOOSE_ACTION, so choosing an action for that time stamp can wait for the
        /// perception.
        /// </summary>
        public SensoryInformationPerceivedEventArgs(SensoryInformation si) : base(si.TimeStamp)
        {
            SensoryInformation = si;
        }

        public SensoryInformation SensoryInformation { get; private set; }

        /// <summary>
        /// The method is static, so the event type is named here rather than read from GetType. The
        /// result holds one tuple, for CHOOSE_ACTION.
        /// </summary>
        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(SensoryInformationPerceivedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// The goal structure was updated.
    /// </summary>
    public class GoalStructureUpdatedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// Carries nothing but its time stamp. Like perception and working memory updates, it
        /// precedes CHOOSE_ACTION.
        /// </summary>
        public GoalStructureUpdatedEventArgs(long timeStamp) : base(timeStamp) { }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(GoalStructureUpdatedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Asks the goal structure for updates: each an action, a goal's world ID and an activation.
    /// </summary>
    public class GoalStructureUpdateRequestedEventArgs : TimedEventArgs
    {
        private readonly List<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions;

        public GoalStructureUpdateRequestedEventArgs(long timeStamp, IEnumerable<Tuple<GoalStructure.RecognizedActions, Guid, double>> actions) : base(timeStamp)
        {
            // ToList takes a snapshot at construction, so a lazy query runs once here and later
            // changes to its source never reach subscribers. A null sequence throws.
            this.actions = actions.ToList();
        }

        public IEnumerable<Tuple<GoalStructure.RecognizedActions, Guid, double>> Actions { get { return actions; } }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(GoalStructureUpdateRequestedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Asks working memory for updates: each an action, a chunk's world ID and an activation.
    /// </summary>
    public class WorkingMemoryUpdateRequestedEventArgs : TimedEventArgs
    {
        private readonly List<Tuple<WorkingMemory.RecognizedActions, Guid, double>> actions;

        public WorkingMemoryUpdateRequestedEventArgs(long timeStamp, IEnumerable<Tuple<WorkingMemory.RecognizedActions, Guid, double>> actions) : base(timeStamp)
        {
            // Snapshotted for the same reason as the goal structure requests. This event precedes
            // WM_UPDATE.
            this.actions = actions.ToList();
        }

        public IEnumerable<Tuple<WorkingMemory.RecognizedActions, Guid, double>> Actions { get { return actions; } }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(WorkingMemoryUpdateRequestedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Working memory was updated: the activations of its chunks and the chunks that left it.
    /// </summary>
    public class WorkingMemoryUpdatedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// Both collections are kept as given, not copied. The event precedes CHOOSE_ACTION, so
        /// action choice for this time stamp can wait for working memory.
        /// </summary>
        public WorkingMemoryUpdatedEventArgs(long timeStamp, ActivationCollection activations, IEnumerable<Guid> removed) : base(timeStamp)
        {
            WorkingMemoryChunkActivations = activations;
            RemovedWMChunkIDs = removed;
        }

        public ActivationCollection WorkingMemoryChunkActivations { get; private set; }

        public IEnumerable<Guid> RemovedWMChunkIDs { get; private set; }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(WorkingMemoryUpdatedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Asks the target to learn from the outcome of a choice.
    /// </summary>
    public class LearningRequestedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// localEpisodicMemory defaults to null, so LocalEpisodicMemory is null whenever the sender
        /// passes none. The event precedes LEARNING.
        /// </summary>
        public LearningRequestedEventArgs(long timeStamp, object target, LearningTuple learningInfo, LocalEpisodicMemoryTuple localEpisodicMemory = null) : base(timeStamp)
        {
            Target = target;
            LearningInfo = learningInfo;
            LocalEpisodicMemory = localEpisodicMemory;
        }

        public object Target { get; private set; }

        public LearningTuple LearningInfo { get; private set; }

        public LocalEpisodicMemoryTuple LocalEpisodicMemory { get; private set; }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(LearningRequestedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// The precedence table has no entry for this type, so its events precede nothing.
    /// </summary>
    public class ReasoningRequestedEventArgs : TimedEventArgs
    {
        public ReasoningRequestedEventArgs(long timeStamp, Tuple<NonActionCenteredSubsystem.RecognizedReasoningActions, int, bool>[] requests, SensoryInformation input) : base(timeStamp)
        {
            Requests = requests;
            Input = input;
        }

        public Tuple<NonActionCenteredSubsystem.RecognizedReasoningActions, int, bool>[] Requests { get; private set; }

        public SensoryInformation Input { get; private set; }

        /// <summary>
        /// With no table entry for this type, GenerateSpec finds no timings and returns a
        /// specification with no tuples.
        /// </summary>
        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(ReasoningRequestedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Precedes WM_UPDATE, the same timing as working memory update requests, so an update for a
    /// time stamp can be held until reasoning completes. The type has no
    /// GeneratePublicationTimingSpec of its own.
    /// </summary>
    public class ReasoningCompletedEventArgs : TimedEventArgs
    {
        public ReasoningCompletedEventArgs(long timeStamp) : base(timeStamp) { }
    }

    public class RetrieveRequestedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// Holds two time stamps: the event's own, passed to the base, and episodeTimeStamp, stored
        /// apart in EpisodeTimeStamp.
        /// </summary>
        public RetrieveRequestedEventArgs(long timeStamp, NonActionCenteredSubsystem.RecognizedRetrieveActions action, ActivationCollection input, long episodeTimeStamp) : base(timeStamp)
        {
            Action = action;
            Input = input;
            EpisodeTimeStamp = episodeTimeStamp;
        }

        public NonActionCenteredSubsystem.RecognizedRetrieveActions Action { get; private set; }

        public ActivationCollection Input { get; private set; }

        public long EpisodeTimeStamp { get; private set; }

        /// <summary>
        /// No table entry exists for this type, so the specification returned here has no tuples.
        /// </summary>
        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(RetrieveRequestedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Like reasoning completion, this precedes WM_UPDATE and has no GeneratePublicationTimingSpec.
    /// </summary>
    public class RetrieveCompletedEventArgs : TimedEventArgs
    {
        public RetrieveCompletedEventArgs(long timeStamp) : base(timeStamp) { }
    }

    /// <summary>
    /// Asks the subscriber to hold the given timings for a time stamp until the sender publishes.
    /// </summary>
    public class TimingHoldRequestedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// The timings go straight to the base constructor. If none are given, the base falls back
        /// to the precedence table, which has no entry for this type, so Precedes is empty.
        /// </summary>
        public TimingHoldRequestedEventArgs(long timeStamp, params Timings[] precedes) : base(timeStamp, precedes) { }
    }

    /// <summary>
    /// The ACS recommends an external action for an input.
    /// </summary>
    public class ExternalActionRecommendedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// Precedes EXTERNAL_ACTION_DELIVERY, so delivery for this time stamp can be held until the
        /// recommendation arrives.
        /// </summary>
        public ExternalActionRecommendedEventArgs(long timeStamp, Guid chosenAction, SensoryInformation relatedInput, bool expectsNewInput) : base(timeStamp)
        {
            ChosenAction = chosenAction;
            RelatedInput = relatedInput;
            ExpectsNewInput = expectsNewInput;
        }

        public Guid ChosenAction { get; private set; }

        public SensoryInformation RelatedInput { get; private set; }

        /// <summary>
        /// Whether learning for this choice waits for the next input.
        /// </summary>
        public bool ExpectsNewInput { get; private set; }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(ExternalActionRecommendedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// Activations to merge into the perception at this time stamp.
    /// </summary>
    public class PerceivedSensoryInformationModifiedEventArgs : TimedEventArgs
    {
        /// <summary>
        /// Precedes PERCEPTION, so perception at this time stamp can wait for these modifications.
        /// </summary>
        public PerceivedSensoryInformationModifiedEventArgs(long timeStamp, ActivationCollection modifications) : base(timeStamp)
        {
            SensoryInformationModifications = modifications;
        }

        public ActivationCollection SensoryInformationModifications { get; private set; }

        public static PublicationTimingsSpecifiedEventArgs GeneratePublicationTimingSpec(bool isRegistered, bool isContinuous, bool waitAtStart)
        {
            return GenerateSpec(typeof(PerceivedSensoryInformationModifiedEventArgs), isRegistered, isContinuous, waitAtStart);
        }
    }

    /// <summary>
    /// The agent delivered an external action to the world.
    /// </summary>
    public class NewExternalActionChosenEventArgs : TimedEventArgs
    {
        private readonly Guid chosen;

        /// <summary>
        /// The base time stamp is the input's stamp plus the response time; an input at 100 with a
        /// response time of 25 gives 125. relatedSI must not be null. This type has no precedence
        /// entry, so it precedes nothing.
        /// </summary>
        public NewExternalActionChosenEventArgs(SensoryInformation relatedSI, Guid chosenAction, long responseTime, bool expectsNewInput)
            : base(relatedSI.TimeStamp + responseTime)
        {
            RelatedSI = relatedSI;
            chosen = chosenAction;
            ExpectsNewInput = expectsNewInput;
        }

        /// <summary>
        /// Each read looks up the stored ID in World and casts the result to ExternalActionChunk,
        /// so the chunk is fetched anew every time.
        /// </summary>
        public ExternalActionChunk ChosenAction { get { return (ExternalActionChunk)World.GetActionChunk(chosen); } }

        public SensoryInformation RelatedSI { get; private set; }

        public bool ExpectsNewInput { get; private set; }

        /// <summary>
        /// The time stamp of the input plus the response time.
        /// </summary>
        public long ActionPerformedAt { get { return TimeStamp; } }
    }
}
