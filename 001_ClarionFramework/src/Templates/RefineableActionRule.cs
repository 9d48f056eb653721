/*
 * Defines an abstract action rule that keeps a list of variation rules. On request it returns a
 * more general or more specific variation, chosen by information gain, and it reports when it may
 * be deleted after a long enough gap since it was last eligible. Its tuning values live in a
 * nested parameters class. That class has one static global instance per rule type, and its
 * setters broadcast each change through a static event. A shared flag makes a change made during a
 * broadcast get stored without a second event. Generalize, Specialize and CheckDeletion each defer
 * to a delegate supplied at construction when one was given, and otherwise use the built-in
 * threshold tests. The variation searches read the list under a reader-writer lock that is rebuilt
 * after deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Clarion.Framework.Core;


namespace Clarion.Framework.Templates
{
    /// <summary>
    /// Abstract base for rules of type T that are themselves refineable, so Generalize, Specialize
    /// and the variation list can hand back the concrete subclass. Each 'this as T' below yields
    /// null unless the runtime type is T or derives from it.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class RefineableActionRule<T> : ActionRule, IRefineable<T>, IDeletable where T : ActionRule, IRefineable<T>
    {
        #region Parameters

        /// <summary>
        /// Global parameters for this closed generic type. Because the field sits in a generic
        /// class, each T has its own g_p and its own static event. It is built with isGlobal true,
        /// so it joins the event on creation, and it is replaced whenever a rule is deserialized
        /// (see GlobalParametersSerialization).
        /// </summary>
        static RefineableActionRuleParameters g_p = new RefineableActionRuleParameters(true);
        /// <summary>
        /// Parameter set for refineable rules: it adds generalization, specialization and deletion
        /// thresholds to ActionRuleParameters and re-declares the inherited values so that writes
        /// to a global instance are broadcast.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class RefineableActionRuleParameters : ActionRuleParameters
        {
            #region Global Parameters Event

            /// <summary>
            /// Static event shared by every global instance of this parameters type for the same T.
            /// Each global instance subscribes Global_OnParameterChanged, and the setters raise the
            /// event before storing a new value. It is not a data member, so the constructors and
            /// CompleteDeserialization must re-subscribe.
            /// </summary>
            static event EventHandler<ParameterChangeRequestedEventArgs> g_RefineableActionRule_pEvent;

            #endregion

            #region Parameter Fields

            /// <summary>
            /// The Name strings are the serialized element names. The fields can be renamed, but
            /// these strings must stay the same to read saved parameter sets.
            /// DataContractSerializer does not run these initializers, so a value missing from the
            /// data comes back as zero rather than its default.
            /// </summary>
            [DataMember(Name = "GeneralizationThreshold1")]
            double genThresh1 = 4;
            [DataMember(Name = "GeneralizationThreshold2")]
            double genThresh2 = 0;
            [DataMember(Name = "SpecializationThreshold1")]
            double specThresh1 = 1;
            [DataMember(Name = "SpecializationThreshold2")]
            double specThresh2 = 0;
            /// <summary>
            /// CheckDeletion compares this against the number of timesteps since the rule was last
            /// eligible. With 120000, a rule is kept until at least that many steps have passed.
            /// </summary>
            [DataMember(Name = "DeletionDensity")]
            long density = 120000;

            #endregion

            /// <summary>
            /// Only a global instance joins the static event here. A local instance just stores
            /// whatever its setters receive and raises nothing.
            /// </summary>
            public RefineableActionRuleParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                if (IsGlobal)
                   g_RefineableActionRule_pEvent += Global_OnParameterChanged;
            }

            /// <summary>
            /// Copy constructor: it subscribes first when global, then copies through the property
            /// setters. On a global copy, each assignment to a property defined in this class
            /// therefore takes the broadcasting branch, unless a broadcast is already running.
            /// </summary>
            public RefineableActionRuleParameters(RefineableActionRuleParameters p, bool isGlobal = false) : base(p, isGlobal)
            {

                if (IsGlobal)
                    g_RefineableActionRule_pEvent += Global_OnParameterChanged;

                // INFORMATION_GAIN_OPTION, C1 and C2 belong to the base parameters class; the
                // lines after them copy the refinement thresholds and deletion density defined
                // here.
                this.INFORMATION_GAIN_OPTION = p.INFORMATION_GAIN_OPTION;
                this.GENERALIZATION_THRESHOLD_1 = p.GENERALIZATION_THRESHOLD_1;
                this.GENERALIZATION_THRESHOLD_2 = p.GENERALIZATION_THRESHOLD_2;
                this.SPECIALIZATION_THRESHOLD_1 = p.SPECIALIZATION_THRESHOLD_1;
                this.SPECIALIZATION_THRESHOLD_2 = p.SPECIALIZATION_THRESHOLD_2;
                this.C1 = p.C1;
                this.C2 = p.C2;
                this.DELETION_DENSITY = p.DELETION_DENSITY;
            }

            /// <summary>
            /// Deserialization skips constructors, so a global instance read back from data would
            /// otherwise never join the static event. This handler runs once all members, IsGlobal
            /// included, have been set, and restores the subscription.
            /// </summary>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                if (this.IsGlobal)
                {
                    g_RefineableActionRule_pEvent += Global_OnParameterChanged;
                }
            }
            #region Properties
            
            /// <summary>
            /// Positive threshold for information gain in order to perform generalization.
            /// The default value is 4.
            /// </summary>
            public virtual double GENERALIZATION_THRESHOLD_1
            {
                // Generalize compares against this strictly. With the default 4, a rule whose gain
                // is exactly 4 is not generalized, while 4.1 is.
                get
                {
                    return this.genThresh1;
                }
                // Change protocol shared by every setter in this class. A global instance with no
                // broadcast running sets the static ParameterChange_EventInvoked flag, raises the
                // event with a ParameterTuple (property name, new value, Timings.NOW, -1), stores
                // the value, and clears the flag. Any other case only stores the value.
                set
                {
                    // The flag is static on ClarionComponentParameters, so it is shared by all
                    // parameter classes. Any setter reached while it is true, for example from an
                    // event handler writing to other instances, stores without raising, so one
                    // change produces one event.
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        // Handlers run before the assignment below, so during the event this
                        // instance's getter still returns the old value.
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null, new ParameterTuple("GENERALIZATION_THRESHOLD_1", value,TimedEventArgs.Timings.NOW,-1)));
                        this.genThresh1 = value;
                        // Resetting here reopens broadcasting for the next change to any global
                        // parameter instance.
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.genThresh1 = value;
                }
            }
            /// <summary>
            /// Determines the value by which the generalized rule must have a higher
            /// information gain than the current rule in order to qualify as an optimal
            /// generalization. The higher this value is set, the more the new rule's
            /// generality must be to have a significance greater than the current rule.
            /// If it's too low (e.g. 0), then rules will have very minor differences in
            /// their conditions after generalization is performed.
            /// The default value is 0.
            /// </summary>
            public virtual double GENERALIZATION_THRESHOLD_2
            {
                get
                {
                    return this.genThresh2;
                }
                // Generalize accepts a candidate whose gain relative to this rule is greater than
                // or equal to this value. With the default 0, a candidate with gain exactly 0 is
                // still returned.
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("GENERALIZATION_THRESHOLD_2", value, TimedEventArgs.Timings.NOW, -1)));
                        this.genThresh2 = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.genThresh2 = value;
                }
            }
            /// <summary>
            /// Upper threshold for information gain in order to perform specialization.
            /// The default value is 1.
            /// </summary>
            public virtual double SPECIALIZATION_THRESHOLD_1
            {
                // Specialize uses a strict less-than against this value. With the default 1, gain
                // 0.99 triggers specialization, and gain exactly 1 returns the rule unchanged.
                get
                {
                    return this.specThresh1;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("SPECIALIZATION_THRESHOLD_1", value, TimedEventArgs.Timings.NOW, -1)));
                        this.specThresh1 = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.specThresh1 = value;
                }
            }
            /// <summary>
            /// Determines the value by which the specialized rule must have a higher
            /// information gain than the current rule in order to qualify as an optimal
            /// specialization. The higher this value is set, the more the new rule's
            /// specificity must be to have a significance greater than the current rule.
            /// A value of zero will result in rules with very minor differences in their
            /// conditions after specialization.
            /// The default value is 0.
            /// </summary>
            public virtual double SPECIALIZATION_THRESHOLD_2
            {
                // Unlike GENERALIZATION_THRESHOLD_2, Specialize compares strictly here. With the
                // default 0, a smaller variation whose gain is exactly 0 is rejected and
                // Specialize returns null.
                get
                {
                    return this.specThresh2;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("SPECIALIZATION_THRESHOLD_2", value, TimedEventArgs.Timings.NOW, -1)));
                        this.specThresh2 = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.specThresh2 = value;
                }
            }
            /// <summary>
            /// The density with which deletion can occur on a rule.
            /// Deletion will only occur if a rule has not been selected in this many
            /// timesteps, so if the density is lower, rule thinning will occur faster
            /// in simulation.
            /// The default value is 120000.
            /// </summary>
            public virtual long DELETION_DENSITY
            {
                // CheckDeletion treats the rule as deletable once the gap reaches this value
                // exactly, not only when the gap exceeds it.
                get
                {
                    return this.density;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("DELETION_DENSITY", value, TimedEventArgs.Timings.NOW, -1)));
                        this.density = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.density = value;
                }
            }

            #region ActionRule Parameters

            /// <summary>
            /// The inherited parameters are re-declared with 'new' so that writes through this type
            /// broadcast; the value itself is still stored by the base property. Because 'new'
            /// hides rather than overrides, code holding the object as ActionRuleParameters calls
            /// the base setter directly and raises no event of this class.
            /// </summary>
            public new UtilityOptions UTILITY_OPTION
            {
                get
                {
                    return base.UTILITY_OPTION;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                         g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("UTILITY_OPTION", value, TimedEventArgs.Timings.NOW, -1)));
                        base.UTILITY_OPTION = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.UTILITY_OPTION = value;
                }
            }

            public new SelectionTypes SELECTION_TYPE
            {
                get
                {
                    return base.SELECTION_TYPE;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                         g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("SELECTION_TYPE", value, TimedEventArgs.Timings.NOW, -1)));
                        base.SELECTION_TYPE = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.SELECTION_TYPE = value;
                }
            }

            /// <summary>
            /// The name string in each tuple is written by hand. Renaming a property without
            /// changing its string would keep sending the old name.
            /// </summary>
            public new double BENEFIT_CONSTANT
            {
                get
                {
                    return base.BENEFIT_CONSTANT;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("BENEFIT_CONSTANT", value, TimedEventArgs.Timings.NOW, -1)));
                        base.BENEFIT_CONSTANT = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.BENEFIT_CONSTANT = value;
                }
            }

            public new double COST_CONSTANT
            {
                get
                {
                    return base.COST_CONSTANT;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("COST_CONSTANT", value, TimedEventArgs.Timings.NOW, -1)));
                        base.COST_CONSTANT = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.COST_CONSTANT = value;
                }
            }

            /// <summary>
            /// V only forwards to the base property of the same name, with the broadcast added in
            /// the setter.
            /// </summary>
            public new double V
            {
                get
                {
                    return base.V;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("V", value, TimedEventArgs.Timings.NOW, -1)));
                        base.V = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.V = value;
                }
            }

            /// <summary>
            /// C7 and C8 likewise wrap the base values of the same names; nothing beyond the
            /// broadcast is added here.
            /// </summary>
            public new double C7
            {
                get
                {
                    return base.C7;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("C7", value, TimedEventArgs.Timings.NOW, -1)));
                        base.C7 = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.C7 = value;
                }
            }

            public new double C8
            {
                get
                {
                    return base.C8;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("C8", value, TimedEventArgs.Timings.NOW, -1)));
                        base.C8 = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.C8 = value;
                }
            }

            /// <summary>
            /// POSITIVE_MATCH_THRESHOLD and PARTIAL_MATCH_THRESHOLD forward to the base class like
            /// the others. The broadcast carries the new double unchanged.
            /// </summary>
            public new double POSITIVE_MATCH_THRESHOLD
            {
                get
                {
                    return base.POSITIVE_MATCH_THRESHOLD;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("POSITIVE_MATCH_THRESHOLD", value, TimedEventArgs.Timings.NOW, -1)));
                        base.POSITIVE_MATCH_THRESHOLD = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.POSITIVE_MATCH_THRESHOLD = value;
                }
            }

            public new double PARTIAL_MATCH_THRESHOLD
            {
                get
                {
                    return base.PARTIAL_MATCH_THRESHOLD;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("PARTIAL_MATCH_THRESHOLD", value, TimedEventArgs.Timings.NOW, -1)));
                        base.PARTIAL_MATCH_THRESHOLD = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.PARTIAL_MATCH_THRESHOLD = value;
                }
            }

            public new double DEFAULT_PARTIAL_MATCH_ON_THRESHOLD
            {
                get
                {
                    return base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD;
                }
                set
                {
                    // The nested tests give the same outcomes as the single combined condition
                    // used by the other setters: broadcast only for a global instance with no
                    // broadcast running, plain assignment otherwise.
                    if (this.IsGlobal)
                    {
                        if (!ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                        {
                            ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                           g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("DEFAULT_PARTIAL_MATCH_ON_THRESHOLD", value, TimedEventArgs.Timings.NOW, -1)));
                            base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = value;
                            ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                        }
                        else
                            base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = value;
                    }
                    else
                        base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = value;
                }
            }

            public new double DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD
            {
                get
                {
                    return base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD;
                }
                set
                {
                    if (this.IsGlobal)
                    {
                        if (!ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                        {
                            ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                             g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD", value, TimedEventArgs.Timings.NOW, -1)));
                            base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = value;
                            ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                        }
                        else
                            base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = value;
                    }
                    else
                        base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = value;
                }
            }

            public new bool PARTIAL_MATCH_ON
            {
                get
                {
                    return base.PARTIAL_MATCH_ON;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                         g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("PARTIAL_MATCH_ON", value, TimedEventArgs.Timings.NOW, -1)));
                        base.PARTIAL_MATCH_ON = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.PARTIAL_MATCH_ON = value;
                }
            }

            /// <summary>
            /// INITIAL_BLA, C, D and WEIGHT follow the same forwarding pattern. These setters do no
            /// range check, so any double, including negative values, is broadcast and passed to
            /// the base as given.
            /// </summary>
            public new double INITIAL_BLA
            {
                get
                {
                    return base.INITIAL_BLA;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("INITIAL_BLA", value, TimedEventArgs.Timings.NOW, -1)));
                        base.INITIAL_BLA = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.INITIAL_BLA = value;
                }
            }

            public new double C
            {
                get
                {
                    return base.C;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("C", value, TimedEventArgs.Timings.NOW, -1)));
                        base.C = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.C = value;
                }
            }

            public new double D
            {
                get
                {
                    return base.D;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("D", value, TimedEventArgs.Timings.NOW, -1)));
                        base.D = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.D = value;
                }
            }

            public new double WEIGHT
            {
                get
                {
                    return base.WEIGHT;
                }
                set
                {
                    if (this.IsGlobal &&
                    !ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        if (g_RefineableActionRule_pEvent != null)
                            g_RefineableActionRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1,null,new ParameterTuple("WEIGHT", value, TimedEventArgs.Timings.NOW, -1)));
                        base.WEIGHT = value;
                        ClarionComponent.ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.WEIGHT = value;
                }
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Narrows the base Parameters to this class's type. The cast throws InvalidCastException
        /// if the base holds another parameters type; the constructor only accepts a
        /// RefineableActionRuleParameters and passes it on to the base.
        /// </summary>
        public RefineableActionRuleParameters Parameters
        {
            get
            {
                return (RefineableActionRuleParameters)base.Parameters;
            }
        }

        /// <summary>
        /// Gets the global level parameter settings.
        /// </summary>
        public static RefineableActionRuleParameters GlobalParameters
        {
            // Returns the shared g_p for this T. Setters used through it broadcast to every global
            // instance subscribed to the event.
            get
            {
                return g_p;
            }
        }

        /// <summary>
        /// Lets g_p travel with each serialized rule. On deserialization the setter replaces the
        /// static value for this T, so reading any rule back resets the global parameters for every
        /// rule of that type to those saved with it.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private RefineableActionRuleParameters GlobalParametersSerialization
        {
            get { return g_p; }
            set { g_p = value; }
        }

        #endregion

        #region Subordinate Memory Components

        /// <summary>
        /// All variations.
        /// </summary>
        [DataMember(Name = "Variations")]
        LinkedList<T> vars = new LinkedList<T>();
        /// <summary>
        /// Returns the underlying list itself, not a copy, so adds and removes through it change
        /// this rule's variations. The search properties below hold VariationsLock while they
        /// enumerate it.
        /// </summary>
        public ICollection<T> Variations { get { return this.vars; } }

        #endregion

        #region Storage

        #region Configurations

        /// <summary>
        /// Every delegate is optional. A null delegate makes Generalize, Specialize or
        /// CheckDeletion fall back to the threshold tests in this class. matchMethod and elMethod
        /// go on to the ActionRule constructor.
        /// </summary>
        protected RefineableActionRule(RefineableActionRuleParameters pars, Core.ActionChunk actionChunk,
            PositiveMatchDeterminer matchMethod = null, RuleGeneralizer<T> generalizationMethod = null,
            RuleSpecializer<T> specializationMethod = null, DeletionChecker deletionMethod = null, EligibilityChecker elMethod = null)
            : base(pars, actionChunk, matchMethod, elMethod)
        {
            this.genMeth = generalizationMethod;
            this.specMeth = specializationMethod;
            this.delMeth = deletionMethod;
        }

        /// <summary>
        /// A null value in any of these delegate fields selects the built-in logic of the matching
        /// method below.
        /// </summary>
        [DataMember(Name = "GeneralizationDelegate")]
        RuleGeneralizer<T> genMeth;
        [DataMember(Name = "SpecializationDelegate")]
        RuleSpecializer<T> specMeth;
        [DataMember(Name = "DeletionDelegate")]
        DeletionChecker delMeth;

        #endregion

        #region Concurrency

        /// <summary>
        /// Guards hasVars and the reads of vars in the variation searches. The field initializer
        /// does not run on deserialization, hence the rebuild in CompleteDeserialization.
        /// </summary>
        ReaderWriterLockSlim _vlocker = new ReaderWriterLockSlim();

        /// <summary>
        /// Gets the lock guarding the variations.
        /// </summary>
        public System.Threading.ReaderWriterLockSlim VariationsLock { get { return this._vlocker; } }

        /// <summary>
        /// Runs after deserialization. Without it, _vlocker would be null and the first
        /// HasVariations access or variation search would throw NullReferenceException.
        /// </summary>
        [OnDeserialized]
        private void CompleteDeserialization(StreamingContext sc)
        {
            // A fresh, unheld lock; no lock state from before serialization carries over.
            _vlocker = new ReaderWriterLockSlim();
        }

        #endregion

        #region State

        /// <summary>
        /// Stored separately from vars and not derived from the list's count, so code that adds or
        /// clears variations has to set it itself.
        /// </summary>
        [DataMember(Name = "HasVariations")]
        private bool hasVars = false;
        /// <summary>
        /// Determines if the rule has any variations (i.e. is encoded in terms of explicit features) or not.
        /// </summary>
        public bool HasVariations
        {
            get
            {
                // Copies the flag under a read lock, so concurrent readers don't block each other
                // while a writer in the setter waits for them to leave.
                _vlocker.EnterReadLock();
                bool to = hasVars;
                _vlocker.ExitReadLock();

                return to;
            }
            set
            {
                
                    // The write lock keeps readers and the variation searches out for the moment
                    // of the assignment.
                    _vlocker.EnterWriteLock();
                    hasVars = value;
                    _vlocker.ExitWriteLock();
               
            }
        }

        #endregion

        #endregion

        #region Refineable Methods

        #region Variation Search

        /// <summary>
        /// Gets the variation with more active conditions than this rule that has the highest
        /// information gain relative to this rule, or null if there is none.
        /// </summary>
        protected T MaxVariationPlusOne
        {
            // Chooses among variations with strictly more nonzero condition weights than this
            // rule, by any margin, not only one more. A weight counts when its absolute value is
            // at least double.Epsilon, the smallest positive double, so every nonzero weight
            // counts. Example: with 3 active weights here and variations having 4, 5 and 2, only
            // the first two are compared, and the one with the higher gain relative to this rule
            // wins.
            get
            {
                T best = null;
                // The lock covers only the variation list, not this rule's own condition, so the
                // count is taken before entering it.
                int ownCount = this.GeneralizedCondition.ConditionWeights
                    .Count(i => Math.Abs(i.Value) >= double.Epsilon);

                _vlocker.EnterReadLock();
                foreach (T variation in vars)
                {
                    int varCount = variation.GeneralizedCondition.ConditionWeights
                        .Count(i => Math.Abs(i.Value) >= double.Epsilon);
                    if (ownCount < varCount)
                    {
                        // The strict > keeps the earlier variation on a tie, so list order decides
                        // between equal gains. Both gains are recomputed on each comparison.
                        if (best == null || CalculateInformationGain(variation, this) > CalculateInformationGain(best, this))
                            best = variation;
                    }
                }
                // The lock is released before returning, so another thread may remove the returned
                // variation from the list before the caller uses it.
                _vlocker.ExitReadLock();

                return best;
            }
        }

        /// <summary>
        /// Gets the variation with fewer active conditions than this rule that has the highest
        /// information gain relative to this rule, or null if there is none.
        /// </summary>
        protected T MaxVariationMinusOne
        {
            // Mirror of MaxVariationPlusOne: candidates have strictly fewer nonzero weights than
            // this rule, again by any margin. Example: 3 active weights here and variations with
            // 1, 2 and 4 leave the first two as candidates.
            get
            {
                T best = null;
                int ownCount = this.GeneralizedCondition.ConditionWeights
                    .Count(i => Math.Abs(i.Value) >= double.Epsilon);

                _vlocker.EnterReadLock();
                foreach (T variation in vars)
                {
                    int varCount = variation.GeneralizedCondition.ConditionWeights
                        .Count(i => Math.Abs(i.Value) >= double.Epsilon);
                    if (ownCount > varCount)
                    {
                        if (best == null || CalculateInformationGain(variation, this) > CalculateInformationGain(best, this))
                            best = variation;
                    }
                }
                _vlocker.ExitReadLock();

                return best;
            }
        }

        #endregion

        #region Generalization/Specialization Methods

        /// <summary>
        /// Searches the clona set for generalizations of this rule (if one or zero EXISTS and has been found).
        /// </summary>
        /// <returns>The most general generalization of this rule available - or returns this rule</returns>
        public virtual T Generalize(Rule matchAll)
        {
            // A custom generalizer receives this rule, matchAll, the best larger variation and
            // both thresholds, and its result is returned as is. MaxVariationPlusOne is evaluated
            // as an argument, so the search runs even if the delegate ignores it.
            if (genMeth != null)
                return genMeth((this as T), matchAll, MaxVariationPlusOne, this.Parameters.GENERALIZATION_THRESHOLD_1, this.Parameters.GENERALIZATION_THRESHOLD_2);

            else
            {
                // Built-in test: under NEGETIVE_FOCUS the gain is measured against matchAll, and
                // under PERFECT the one-argument CalculateInformationGain is used. With any other
                // INFORMATION_GAIN_OPTION the condition is false and the rule is returned
                // unchanged. Example with the default 4: gain 5 passes.
                if ((Parameters.INFORMATION_GAIN_OPTION == Core.Rule.IGOptions.NEGETIVE_FOCUS &&
                    CalculateInformationGain(this, matchAll) > this.Parameters.GENERALIZATION_THRESHOLD_1)
                    || (Parameters.INFORMATION_GAIN_OPTION == IGOptions.PERFECT &&
                    CalculateInformationGain(this) > this.Parameters.GENERALIZATION_THRESHOLD_1))
                {
                    // The best larger variation is accepted when its gain relative to this rule is
                    // at least GENERALIZATION_THRESHOLD_2. With the default 0, a candidate at 0.0
                    // is returned, while one at -0.5 is not and this rule is kept.
                    T MOLA = this.MaxVariationPlusOne;
                    if (MOLA != null && CalculateInformationGain(MOLA, this) >= this.Parameters.GENERALIZATION_THRESHOLD_2)
                        return MOLA;
                }

                // On the built-in path Generalize returns null only when this rule is not a T;
                // otherwise it returns either a variation or this rule.
                return (this as T);
            }
        }

        /// <summary>
        /// Searches the MOLA set for specializations of this rule (if one or zero EXISTS).
        /// </summary>
        /// <returns>The most specific specialization (valid clona) of this rule, null if none are found,
        /// or this rule if no specialization is called for.</returns>
        public virtual T Specialize(Rule matchAll)
        {
            // A custom specializer gets the best smaller variation and the specialization
            // thresholds. MaxVariationMinusOne is computed before the call, whether or not the
            // delegate uses it.
            if (specMeth != null)
                return specMeth((this as T), matchAll, MaxVariationMinusOne, this.Parameters.SPECIALIZATION_THRESHOLD_1, this.Parameters.SPECIALIZATION_THRESHOLD_2);
            else
            {
                // Specialization is called for when the gain falls strictly below
                // SPECIALIZATION_THRESHOLD_1, with matchAll used only under NEGETIVE_FOCUS. Any
                // other option returns this rule unchanged. Example with the default 1: gain 0.4
                // qualifies, 1.0 does not.
                if ((Parameters.INFORMATION_GAIN_OPTION == IGOptions.NEGETIVE_FOCUS &&
                        CalculateInformationGain(this, matchAll) < this.Parameters.SPECIALIZATION_THRESHOLD_1)
                        || (Parameters.INFORMATION_GAIN_OPTION == IGOptions.PERFECT &&
                        CalculateInformationGain(this) < this.Parameters.SPECIALIZATION_THRESHOLD_1))
                {
                    T currMOLA = this.MaxVariationMinusOne;
                    // Unlike Generalize, this has three results. It returns a variation, or null
                    // when specialization is due but no smaller variation has gain strictly above
                    // SPECIALIZATION_THRESHOLD_2, or this rule when none is due. Example with the
                    // default 0: a candidate at 0.3 is returned, one at 0 gives null.
                    if (currMOLA != null && CalculateInformationGain(currMOLA, this) > this.Parameters.SPECIALIZATION_THRESHOLD_2)
                        return currMOLA;
                    else
                        return null;
                }
                else
                    return (this as T);
            }
        }
        #endregion

        /// <summary>
        /// Built-in rule: the rule is deletable once currentTimeStamp minus LastEligibleTimeStamp
        /// is at least DELETION_DENSITY. Example with 120000: last eligible at 1000 and current
        /// 121000 give a gap of 120000 and true; current 120999 gives 119999 and false. A custom
        /// DeletionChecker replaces this test entirely.
        /// </summary>
        public virtual bool CheckDeletion(long currentTimeStamp)
        {
            // The negated less-than is the same as gap >= DELETION_DENSITY. A current stamp
            // earlier than the last eligible one gives a negative gap and false.
            if (delMeth != null)
                return delMeth(currentTimeStamp, this);
            else if (!(currentTimeStamp - LastEligibleTimeStamp < Parameters.DELETION_DENSITY))
                return true;
            return false;         
        }
        #endregion

        #region Methods
        /// <summary>
        /// Empties the list without taking VariationsLock and leaves HasVariations as it was. Being
        /// internal, it is callable only from this assembly.
        /// </summary>
        internal void ResetVariations()
        {
            this.vars.Clear();
        }

        /// <summary>
        /// Unindented form of ToString(string).
        /// </summary>
        public override string ToString()
        {
            return this.ToString("");
        }

        /// <summary>
        /// Builds two sections: a 'Condition:' header with the generalized condition one tab
        /// deeper, a line break, then an 'Action:' header with the action one tab deeper. Lines end
        /// in \r\n on every platform. Example: indent "\t" puts the headers at one tab and their
        /// contents at two.
        /// </summary>
        public string ToString(string indent)
        {
            string to = indent + "Condition:\r\n" + this.GeneralizedCondition.ToString(indent + "\t", true) + "\r\n";
            return to + indent + "Action:\r\n" + this.Action.ToString(indent + "\t", true);
        }

        #endregion
    }
}
