using System;
using System.Collections.Concurrent;
using System.Linq;
using Clarion.Framework.Templates;
using Clarion.Framework.Core.Emotion;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    /// <summary>
    /// Action Centered Subsystem of CLARION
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
        /// Self (ACS) Reserved names for metainfo
        /// </summary>
        public enum MetaInfoReservations
        {
            /// <summary>
            /// Action Potential for retrieving rules from ACS
            /// </summary>
            ACTION_POTENTIAL,

            /// <summary>
            /// Used for retrieving whether the ACS is actively performing action as reasoned by it
            /// </summary>
            PERFORMING_ACTION_POTENTIAL
        }

        /// <summary>
        /// May be used to define preferential method of action selection in Actionchunk Level
        /// </summary>
        public enum LevelSelectionMethods
        {
            /// <summary>
            /// Stochastically selection BL or RER/IRL, based on decision time.
            /// </summary>
            STOCHASTIC,

            /// <summary>
            /// Combines BL and RER/IRL selection measures to select level.
            /// </summary>
            COMBINED
        }

        /// <summary>
        /// May be used to define preferential option of level preference, fixed or by some decision time variable.
        /// </summary>
        public enum LevelSelectionOptions
        {
            /// <summary>
            /// Set values to FIXED_BL_LEVEL_SELECTION_MEASURE, FIXED_RER_LEVEL_SELECTION_MEASURE, and FIXED_IRL_LEVEL_SELECTION_MEASURE
            /// </summary>
            FIXED,

            /// <summary>
            /// Set values to fixed_x * e^(t * variable_k)
            /// </summary>
            VARIABLE,
        }

        /// <summary>
        /// Used for settings ACS and NACS-OSubsystem settings
        /// </summary>
        public partial class ActionCenteredSubsystemParameters {
            /// <summary>
            /// Values are copied through the property setters. For a non-global copy, the learning,
            /// deletion and action-potential setters would also start or stop threads if acs were
            /// already set at this point. PERFORM_LEARNING is derived from the other flags, so it
            /// is not copied itself.
            /// </summary>
            internal ActionCenteredSubsystemParameters(ActionCenteredSubsystemParameters p, bool isGlobal = false) : this(isGlobal)
            {
                LEVEL_SELECTION_METHOD = p.LEVEL_SELECTION_METHOD;
                LEVEL_SELECTION_OPTION = p.LEVEL_SELECTION_OPTION;
                TOP_LEVEL_DECISION_TIME = p.TOP_LEVEL_DECISION_TIME;
                BOTTOM_LEVEL_DECISION_TIME = p.BOTTOM_LEVEL_DECISION_TIME;
                MAXIMUM_DECISION_TIME = p.MAXIMUM_DECISION_TIME;
                MCS_MAXIMUM_DECISION_TIME = p.MCS_MAXIMUM_DECISION_TIME;
                POSITIVE_MATCH_THRESHOLD = p.POSITIVE_MATCH_THRESHOLD;
                C3 = p.C3;
                C4 = p.C4;
                MCS_BL_SELECTION_MEASURE = p.MCS_BL_SELECTION_MEASURE;
                MCS_RER_SELECTION_MEASURE = p.MCS_RER_SELECTION_MEASURE;
                MCS_IRL_SELECTION_MEASURE = p.MCS_IRL_SELECTION_MEASURE;
                MCS_FR_SELECTION_MEASURE = p.MCS_FR_SELECTION_MEASURE;
                A = p.A;
                B = p.B;
                FIXED_BL_LEVEL_SELECTION_MEASURE = p.FIXED_BL_LEVEL_SELECTION_MEASURE;
                VARIABLE_BL_BETA = p.VARIABLE_BL_BETA;
                FIXED_RER_LEVEL_SELECTION_MEASURE = p.FIXED_RER_LEVEL_SELECTION_MEASURE;
                VARIABLE_RER_BETA = p.VARIABLE_RER_BETA;
                FIXED_IRL_LEVEL_SELECTION_MEASURE = p.FIXED_IRL_LEVEL_SELECTION_MEASURE;
                VARIABLE_IRL_BETA = p.VARIABLE_IRL_BETA;
                FIXED_FR_LEVEL_SELECTION_MEASURE = p.FIXED_FR_LEVEL_SELECTION_MEASURE;
                VARIABLE_FR_BETA = p.VARIABLE_FR_BETA;
                EXTERNAL_ACTION_PROBABILITY = p.EXTERNAL_ACTION_PROBABILITY;
                GS_UPDATE_ACTION_PROBABILITY = p.GS_UPDATE_ACTION_PROBABILITY;
                WM_UPDATE_ACTION_PROBABILITY = p.WM_UPDATE_ACTION_PROBABILITY;
                NACS_REASONING_ACTION_PROBABILITY = p.NACS_REASONING_ACTION_PROBABILITY;
                NACS_RETRIEVE_ACTION_PROBABILITY = p.NACS_RETRIEVE_ACTION_PROBABILITY;
                PARAMETER_CHANGE_ACTION_PROBABILITY = p.PARAMETER_CHANGE_ACTION_PROBABILITY;
                PERFORM_RULE_EXTRACTION = p.PERFORM_RULE_EXTRACTION;
                PERFORM_BL_LEARNING = p.PERFORM_BL_LEARNING;
                PERFORM_TOP_DOWN_LEARNING = p.PERFORM_TOP_DOWN_LEARNING;
                PERFORM_RER_REFINEMENT = p.PERFORM_RER_REFINEMENT;
                PERFORM_IRL_REFINEMENT = p.PERFORM_IRL_REFINEMENT;
                PERFORM_DELETION_BY_DENSITY = p.PERFORM_DELETION_BY_DENSITY;
                MIN_NEIGHBORS = p.MIN_NEIGHBORS;
                DISCOUNT = p.DISCOUNT;
                PERSISTENCE = p.PERSISTENCE;
                SELECTION_TEMPERATURE = p.SELECTION_TEMPERATURE;
                SELECTION_THRESHOLD = p.SELECTION_THRESHOLD;
                DELETION_FREQUENCY = p.DELETION_FREQUENCY;
                WORKING_MEMORY_CAPACITY = p.WORKING_MEMORY_CAPACITY;
                // This setter starts or kills the action-potential threads when acs is set.
                // Otherwise it only stores the flag.
                USE_ACTION_POTENTIAL = p.USE_ACTION_POTENTIAL;
                DEFAULT_ACTION_POTENTIAL = p.DEFAULT_ACTION_POTENTIAL;
            }

            internal ActionCenteredSubsystem AffiliatedACS
            {
                set
                {
                    // Ensures that rules or any other object which relies on the current ACS object is updated correctly.
                    if (!isGlobal)
                    {
                        // Only a non-global instance is bound to a subsystem. A global one ignores
                        // the assignment, and all the thread side effects of the setters stay off
                        // for it. The value must not be null, since its rule sets are dereferenced
                        // right away.
                        acs = value;
                        // Refinement flags may have been set before the subsystem was attached, so
                        // they are pushed into its rule sets here. This keeps HandleRefinement
                        // equal to refineRER and refineIRL.
                        acs.rers.HandleRefinement = refineRER;
                        acs.irls.HandleRefinement = refineIRL;
                    }
                }
            }

            /// <summary>
            /// LLS = LEVEL_SELECTION_METHOD
            /// </summary>
            public LevelSelectionMethods LEVEL_SELECTION_METHOD
            {
                get
                {
                    return lsMeth;
                }
                set
                {
                    lsMeth = value;
                }
            }

            /// <summary>
            /// LLO = LEVEL_SELECTION_OPTION
            /// </summary>
            public LevelSelectionOptions LEVEL_SELECTION_OPTION
            {
                get
                {
                    return lsOpt;
                }
                set
                {
                    lsOpt = value;
                }
            }

            /// <summary>
            /// Duration ACS's top level is held.
            /// </summary>
            public long TOP_LEVEL_DECISION_TIME
            {
                get
                {
                    return tlDtime;
                }
                set
                {
                    tlDtime = value;
                }
            }

            /// <summary>
            /// Duration ACS's bottom level is held before releasing world.
            /// </summary>
            public long BOTTOM_LEVEL_DECISION_TIME
            {
                get
                {
                    return blDtime;
                }
                set
                {
                    blDtime = value;
                }
            }

            /// <summary>
            /// Decision time, in miliseconds, that must pass before action is returned to the World.
            /// </summary>
            public long MAXIMUM_DECISION_TIME
            {
                // Given in milliseconds. It sets how long must pass before an action is returned
                // to the world.
                get
                {
                    return maxDtime;
                }
                set
                {
                    maxDtime = value;
                }
            }

            /// <summary>
            /// Specifies the minimum amount of time that must pass before MCS action is returned to World.
            /// </summary>
            public long MCS_MAXIMUM_DECISION_TIME
            {
                // A minimum time that must pass before an MCS action is returned to the world. The
                // setter does not enforce it against MAXIMUM_DECISION_TIME.
                get
                {
                    return mcsMaxDtime;
                }
                set
                {
                    mcsMaxDtime = value;
                }
            }

            /// <summary>
            /// Activation threshold to define if action chunk should exist in bottom level.
            /// </summary>
            public double POSITIVE_MATCH_THRESHOLD
            {
                // An activation at or above this value decides whether an action chunk is kept at
                // the bottom level. The setter does not check the range.
                get
                {
                    return pmThresh;
                }
                set
                {
                    pmThresh = value;
                }
            }

            /// <summary>
            /// Maximum Positive Match Threshold
            /// </summary>
            public double C3
            {
                get
                {
                    return vC3;
                }
                set
                {
                    vC3 = value;
                }
            }

            /// <summary>
            /// Maximum Negative Match Threshold
            /// </summary>
            public double C4
            {
                get
                {
                    return vC4;
                }
                set
                {
                    vC4 = value;
                }
            }

            /// <summary>
            /// MCS_BL_SELECTION_MEASURE
            /// </summary>
            public double MCS_BL_SELECTION_MEASURE
            {
                get
                {
                    return mcsBL;
                }
                set
                {
                    mcsBL = value;
                }
            }

            /// <summary>
            /// MCS_RER_SELECTION_MEASURE
            /// </summary>
            public double MCS_RER_SELECTION_MEASURE
            {
                get
                {
                    return mcsRER;
                }
                set
                {
                    mcsRER = value;
                }
            }

            /// <summary>
            /// MCS_IRL_SELECTION_MEASURE
            /// </summary>
            public double MCS_IRL_SELECTION_MEASURE
            {
                get
                {
                    return mcsIRL;
                }
                set
                {
                    mcsIRL = value;
                }
            }

            /// <summary>
            /// MCS_FR_SELECTION_MEASURE
            /// </summary>
            public double MCS_FR_SELECTION_MEASURE
            {
                get
                {
                    return mcsFR;
                }
                set
                {
                    mcsFR = value;
                }
            }

            /// <summary>
            /// Multiplicator for MBC
            /// </summary>
            public double A
            {
                get
                {
                    return mcsA;
                }
                set
                {
                    mcsA = value;
                }
            }

            /// <summary>
            /// Divisor for MBC
            /// </summary>
            public double B
            {
                // Used as a divisor, so a value of zero would divide by zero wherever B is
                // applied.
                get
                {
                    return mcsB;
                }
                set
                {
                    mcsB = value;
                }
            }

            /// <summary>
            /// FIXED_BL_LEVEL_SELECTION_MEASURE
            /// </summary>
            public double FIXED_BL_LEVEL_SELECTION_MEASURE
            {
                get
                {
                    return fBL;
                }
                set
                {
                    fBL = value;
                }
            }

            /// <summary>
            /// VARIABLE_BL_BETA
            /// </summary>
            public double VARIABLE_BL_BETA
            {
                // Under LevelSelectionOptions.VARIABLE, a measure is fixed_x * e^(t * beta). For
                // example, a fixed value of 1 with beta 0.001 at t = 1000 gives e^1 ≈ 2.718.
                get
                {
                    return vBLBeta;
                }
                set
                {
                    vBLBeta = value;
                }
            }

            /// <summary>
            /// FIXED_RER_LEVEL_SELECTION_MEASURE
            /// </summary>
            public double FIXED_RER_LEVEL_SELECTION_MEASURE
            {
                get
                {
                    return fRER;
                }
                set
                {
                    fRER = value;
                }
            }

            /// <summary>
            /// VARIABLE_RER_BETA
            /// </summary>
            public double VARIABLE_RER_BETA
            {
                get
                {
                    return vRERBeta;
                }
                set
                {
                    vRERBeta = value;
                }
            }

            /// <summary>
            /// FIXED_IRL_LEVEL_SELECTION_MEASURE
            /// </summary>
            public double FIXED_IRL_LEVEL_SELECTION_MEASURE
            {
                get
                {
                    return fIRL;
                }
                set
                {
                    fIRL = value;
                }
            }

            /// <summary>
            /// VARIABLE_IRL_BETA
            /// </summary>
            public double VARIABLE_IRL_BETA
            {
                get
                {
                    return vIRLBeta;
                }
                set
                {
                    vIRLBeta = value;
                }
            }

            /// <summary>
            /// FIXED_FR_LEVEL_SELECTION_MEASURE
            /// </summary>
            public double FIXED_FR_LEVEL_SELECTION_MEASURE
            {
                get
                {
                    return fFR;
                }
                set
                {
                    fFR = value;
                }
            }

            /// <summary>
            /// VARIABLE_FR_BETA
            /// </summary>
            public double VARIABLE_FR_BETA
            {
                get
                {
                    return vFRBeta;
                }
                set
                {
                    vFRBeta = value;
                }
            }

            /// <summary>
            /// The probability that the agent will choose an external action (i.e. an action intended to interact with the enviroment).
            /// </summary>
            public double EXTERNAL_ACTION_PROBABILITY
            {
                get
                {
                    return extProb;
                }
                set
                {
                    extProb = value;
                }
            }

            /// <summary>
            /// The probability that the agent will choose an GS update action.
            /// </summary>
            public double GS_UPDATE_ACTION_PROBABILITY
            {
                get
                {
                    return gsProb;
                }
                set
                {
                    gsProb = value;
                }
            }

            /// <summary>
            /// The probability that the agent will choose an WM update action.
            /// </summary>
            public double WM_UPDATE_ACTION_PROBABILITY
            {
                get
                {
                    return wmProb;
                }
                set
                {
                    wmProb = value;
                }
            }

            /// <summary>
            /// The probability that the agent will choose an NACS reasoning action.
            /// </summary>
            public double NACS_REASONING_ACTION_PROBABILITY
            {
                get
                {
                    return nReasonProb;
                }
                set
                {
                    nReasonProb = value;
                }
            }

            /// <summary>
            /// The probability that the agent will choose an NACS retrieve action.
            /// </summary>
            public double NACS_RETRIEVE_ACTION_PROBABILITY
            {
                get
                {
                    return nRetrieveProb;
                }
                set
                {
                    nRetrieveProb = value;
                }
            }

            /// <summary>
            /// The probability that the agent will choose a parameter change action.
            /// </summary>
            public double PARAMETER_CHANGE_ACTION_PROBABILITY
            {
                get
                {
                    return paramProb;
                }
                set
                {
                    paramProb = value;
                }
            }

            /// <summary>
            /// Specifies whether the ACS will learn new rules from by observing action outcomes.
            /// </summary>
            public bool PERFORM_RULE_EXTRACTION
            {
                get
                {
                    return extract;
                }
                set
                {
                    // Threads are started before the flag is stored, and only when no learning
                    // flag was set beforehand. PERFORM_LEARNING is read here while it still holds
                    // the old value, so it marks the switch from no learning to some learning.
                    if (!isGlobal && value != false && (!PERFORM_LEARNING && acs != null))
                        acs.StartLThreads();

                    extract = value;

                    // After the write, the learning threads are stopped whenever no learning flag
                    // is set, deletion by density included. This runs on every write that leaves
                    // them all off, including a write of false when nothing was on.
                    if(!isGlobal && !PERFORM_LEARNING && acs != null)
                        acs.KillLThreads();
                }
            }

            /// <summary>
            /// Specifies whether the ACS will peform Q-Value learning.
            /// </summary>
            public bool PERFORM_BL_LEARNING
            {
                get
                {
                    return learnBL;
                }
                set
                {
                    // Same rule as PERFORM_RULE_EXTRACTION: start the learning threads only when
                    // the first learning flag is switched on.
                    if (!isGlobal && value != false && (!PERFORM_LEARNING && acs != null))
                        acs.StartLThreads();

                    learnBL = value;

                    // Stop the learning threads once every flag in PERFORM_LEARNING is off.
                    if (!isGlobal && !PERFORM_LEARNING && acs != null)
                        acs.KillLThreads();
                }
            }

            /// <summary>
            /// Specifies whether performs (top-down motivated) learning.
            /// </summary>
            public bool PERFORM_TOP_DOWN_LEARNING
            {
                get
                {
                    return learnTD;
                }
                set
                {
                    // Same rule as PERFORM_RULE_EXTRACTION: start the learning threads only when
                    // the first learning flag is switched on.
                    if (!isGlobal && value != false && (!PERFORM_LEARNING && acs != null))
                        acs.StartLThreads();

                    learnTD = value;

                    // Stop the learning threads once every flag in PERFORM_LEARNING is off.
                    if (!isGlobal && !PERFORM_LEARNING && acs != null)
                        acs.KillLThreads();
                }
            }

            /// <summary>
            /// Control whether RER are refined.
            /// </summary>
            public bool PERFORM_RER_REFINEMENT
            {
                get
                {
                    return refineRER;
                }
                set
                {
                    // Same start rule as the other learning flags.
                    if (!isGlobal && value != false && (!PERFORM_LEARNING && acs != null))
                        acs.StartLThreads();

                    // The RER rule set reads its own HandleRefinement flag, so it is updated here
                    // as well as in refineRER. Both must stay equal. AffiliatedACS depends on this
                    // when it copies refineRER into a newly attached subsystem.
                    if (!isGlobal && acs != null)
                        acs.rers.HandleRefinement = value;

                    refineRER = value;

                    // Stop the learning threads once every flag in PERFORM_LEARNING is off.
                    if (!isGlobal && !PERFORM_LEARNING && acs != null)
                        acs.KillLThreads();
                }
            }

            /// <summary>
            /// Control whether IRL are refined.
            /// </summary>
            public bool PERFORM_IRL_REFINEMENT
            {
                get
                {
                    return refineIRL;
                }
                set
                {
                    // Same start rule as the other learning flags.
                    if (!isGlobal && value != false && (!PERFORM_LEARNING && acs != null))
                        acs.StartLThreads();

                    // Keeps the IRL rule set's HandleRefinement flag equal to refineIRL.
                    // AffiliatedACS copies refineIRL back on attach.
                    if (!isGlobal && acs != null)
                        acs.irls.HandleRefinement = value;

                    refineIRL = value;

                    // Stop the learning threads once every flag in PERFORM_LEARNING is off.
                    if (!isGlobal && !PERFORM_LEARNING && acs != null)
                        acs.KillLThreads();
                }
            }

            /// <summary>
            /// Specifies whether any type learning will take place.  
            /// 
            /// Note: Rule Deletion by Density will be disabled (set to false) when active learning is toggled off.
            /// </summary>
            public bool PERFORM_LEARNING
            {
                get
                {
                    // Deletion by density counts as learning. With every other flag off, it alone
                    // keeps the learning threads running and stops the other setters from killing
                    // them.
                    return PERFORM_BL_LEARNING || PERFORM_RER_REFINEMENT || PERFORM_IRL_REFINEMENT || PERFORM_RULE_EXTRACTION || PERFORM_TOP_DOWN_LEARNING || PERFORM_DELETION_BY_DENSITY;
                }
                set
                {
                    // Deletion is assigned first, so the PERFORM_LEARNING that each later setter
                    // checks already reflects the new deletion value. Changing this order changes
                    // which of the setters below starts or stops the learning threads.
                    PERFORM_DELETION_BY_DENSITY = value;
                    PERFORM_BL_LEARNING = value;
                    PERFORM_RER_REFINEMENT = value;
                    PERFORM_IRL_REFINEMENT = value;
                    PERFORM_RULE_EXTRACTION = value;
                    PERFORM_TOP_DOWN_LEARNING = value;
                }            
            }

            /// <summary>
            /// Enable/Disable deletion over time of cached/uncommitted rules.
            /// </summary>
            public bool PERFORM_DELETION_BY_DENSITY
            {
                get
                {
                    return doDel;
                }
                set
                {
                    // Deletion counts as learning and is signalled by the learning thread, so the
                    // learning threads are started by the same rule as for the learning flags.
                    if (!isGlobal && value != false && (!PERFORM_LEARNING && acs != null))
                        acs.StartLThreads();

                    // Unlike the learning flags, deletion threads are started or stopped only when
                    // the value actually changes. Writing the same value twice is a no-op for the
                    // threads.
                    if (!isGlobal && value != doDel && acs != null)
                    {
                        if (!value)
                            acs.KillDelThreads();
                        else
                            acs.StartDelThreads();
                    }

                    doDel = value;
                }
            }

            /// <summary>
            /// ACS Eligibility Trace Discount
            /// </summary>
            public double DISCOUNT
            {
                get
                {
                    return mDiscount;
                }
                set
                {
                    mDiscount = value;
                }
            }

            /// <summary>
            /// ACS Eligibility Trace Persistence
            /// </summary>
            public double PERSISTENCE
            {
                get
                {
                    return actPersist;
                }
                set
                {
                    actPersist = value;
                }
            }

            /// <summary>
            ///  Rules of higher action potential are more likely to be selected during Stochastic selection
            /// </summary>
            public double SELECTION_TEMPERATURE
            {
                get
                {
                    return selectTemp;
                }
                set
                {
                    selectTemp = value;
                }
            }

            /// <summary>
            /// The threshold for how likely (as a percentage [0..1] of likelihood) rules of an sub-level will be selected from.
            /// 
            /// Adds rules until the sum of the selection probabilities is no more than the threshold.
            /// </summary>
            public double SELECTION_THRESHOLD
            {
                get
                {
                    return selectThresh;
                }
                // The value is expected to lie in [0..1], because it bounds a summed selection
                // probability. The setter does not check the range.
                set
                {
                    selectThresh = value;
                }
            }

            /// <summary>
            /// Delete frequency is the period by which the uncommitted/cached rules are deleted if no density threshold is passed.
            /// </summary>
            public int DELETION_FREQUENCY
            {
                get
                {
                    return delFreq;
                }
                // The period of the deletion of uncommitted or cached rules. It only matters while
                // PERFORM_DELETION_BY_DENSITY is on.
                set
                {
                    delFreq = value;
                }
            }

            /// <summary>
            /// Constrains the amount of action minisodes to retain
            /// </summary>
            public int WORKING_MEMORY_CAPACITY
            {
                get
                {
                    return wmCapacity;
                }
                // The number of action minisodes kept. The setter does not check that it is
                // positive.
                set
                {
                    wmCapacity = value;
                }
            }

            /// <summary>
            /// Enables the use of action potential in action selection, when enabled
            /// </summary>
            public bool USE_ACTION_POTENTIAL
            {
                get 
                {
                    return useAP;
                }
                set
                {
                    // The flag is stored before the threads are touched, so the action-potential
                    // threads can read the new value. Every write starts or kills the threads,
                    // even when the value does not change.
                    useAP = value;
                    // A global instance, or one not yet attached to a subsystem, only stores the
                    // flag.
                    if (!isGlobal && acs != null)
                    {
                        if (value) 
                            acs.StartAPThreads();
                        else 
                            acs.KillAPThreads();
                    }
                }
            }

            /// <summary>
            /// The default value for rules that don't define their own action potential
            /// </summary>
            public double DEFAULT_ACTION_POTENTIAL
            {
                get
                {
                    return apDefault;
                }
                // Used for rules that define no action potential of their own.
                set
                {
                    apDefault = value;
                }
            }
        }
    }
}
