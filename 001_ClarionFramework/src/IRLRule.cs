using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Templates;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
  /// <summary>
  /// An IRL Rule is an <seealso cref="ActionRule"/> that contains a single 
  /// IRL chunk as its action.
  /// </summary>
  [DataContract(Namespace = "CLARIONLibrary")]
  public class IRLRule : RefineableActionRule<IRLRule>
  {
    /// <summary>
    /// A global variable to record parameters. This is the default Parameters 
    /// instance used by new IRL Rules (unless explicitly changed).
    /// </summary>
    private static IRLRuleParameters g_p = new IRLRuleParameters(true);
    /// <summary>
    /// Defines a static <seealso cref="IRLRuleFactory"/> to provide new 
    /// <seealso cref="IRLRule"/> instances.
    /// </summary>
    static readonly IRLRuleFactory factory = new IRLRuleFactory();
    /// <summary>
    /// The SupportCalculator instance for this IRL Rule.
    /// </summary>
    [DataMember(Name = "SupportCalculatorDelegate")]
    private readonly SupportCalculator sc;

    /// <summary>
    /// Creates a new IRL Rule.
    /// </summary>
    /// <param name="pars">The parameters to use with this IRL Rule, or null to 
    ///   use the global parameters.</param>
    /// <param name="actionChunk">The IRL chunk that is the action for this IRL 
    ///   Rule.</param>
    /// <param name="supportMethod">The SupportCalculator method to use for 
    ///   calculating the support of this IRL Rule.</param>
    /// <param name="matchMethod">The PositiveMatchDeterminer to use, or null to 
    ///   use the global default.</param>
    /// <param name="generalizationMethod">The RuleGeneralizer to use, or null 
    ///   to use the global default.</param>
    /// <param name="specializationMethod">The RuleSpecializer to use, or null 
    ///   to use the global default.</param>
    /// <param name="deletionMethod">The DeletionChecker to use, or null to use 
    ///   the global default.</param>
    /// <param name="elMethod">The EligibilityChecker to use, or null to use 
    ///   the global default.</param>
    protected IRLRule(IRLRuleParameters pars, ActionChunk actionChunk,
      SupportCalculator supportMethod, PositiveMatchDeterminer matchMethod = null,
      RuleGeneralizer<IRLRule> generalizationMethod = null,
      RuleSpecializer<IRLRule> specializationMethod = null, 
      DeletionChecker deletionMethod = null,
      EligibilityChecker elMethod = null)
      : base(pars, actionChunk, matchMethod, generalizationMethod, 
        specializationMethod, deletionMethod, elMethod)
    {
      // The calculator is stored once and never replaced, so a rule's support formula is fixed for
      // its lifetime. The factory rejects a null calculator before this constructor runs.
      this.sc = supportMethod;
    }
    /// <summary>
    /// Calculate the support of this rule given the flow of activation 
    /// currently through the agent.
    /// </summary>
    /// <param name="currentInput">The flow of activation through the agent.
    /// </param>
    /// <returns>The support for this rule.</returns>
    public override double CalculateSupport(ActivationCollection currentInput)
    {
      // The rule passes itself along with the input, so one calculator delegate can be shared by
      // many rules and still read each rule's own state.
      return sc(currentInput, this);
    }
    /// <summary>
    /// Defines a subset of the Rule Parameters that can be used with IRL Rules.
    ///   </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public new class IRLRuleParameters : RefineableActionRuleParameters
    {

      /// <summary>
      /// Global event for parameter updates only for <c>IRLRule</c> global 
      ///   parameters.
      /// </summary>
      private static event
        EventHandler<ParameterChangeRequestedEventArgs> g_IRLRule_pEvent;

      /// <summary>
      /// Creates a new set of IRLRuleParameters.
      /// </summary>
      /// <param name="isGlobal">True if this instance of the
      ///  IRLRuleParameters are global parameters, false otherwise (default).
      ///   </param>
      public IRLRuleParameters(bool isGlobal = false)
        : base(isGlobal)
      {
        // Only global instances listen to the shared event. Per-rule copies are never subscribed,
        // so changing a global value does not reach them through this handler.
        if (IsGlobal)
        {
          // Each global instance created adds one subscription to the static event, and nothing
          // shown ever removes it.
          g_IRLRule_pEvent += Global_OnParameterChanged;
        }
      }
      /// <summary>
      /// Creates a new copy of IRLRuleParameters.
      /// </summary>
      /// <param name="p">The instance to copy.</param>
      /// <param name="isGlobal">True if this instance of the
      ///  IRLRuleParameters are global parameters, false otherwise (default).
      ///   </param>
      public IRLRuleParameters(IRLRuleParameters p, bool isGlobal = false)
        : base(p, isGlobal)
      {
        if (IsGlobal)
        {
          g_IRLRule_pEvent += Global_OnParameterChanged;
        }
      }

      /// <summary>
      /// Re-subscribes global parameters to the global parameter update event 
      ///   after deserialization.
      /// </summary>
      [OnDeserialized]
      private void CompleteDeserialization(StreamingContext sc)
      {
        // Deserialization does not run constructors, so without this hook a deserialized global
        // instance would stop receiving global parameter changes.
        if (IsGlobal)
        {
          g_IRLRule_pEvent += Global_OnParameterChanged;
        }
      }

      /// <summary>
      /// Gets or sets the information gain option to use with IRL Rules.
      /// </summary>
      public new IGOptions
        INFORMATION_GAIN_OPTION
      {
        get
        {
          return base.INFORMATION_GAIN_OPTION;
        }
        set
        {
          // The static flag blocks re-entry. Handlers reacting to this event may set the same
          // property on other global instances. Those nested sets see the flag as true, so they
          // only write the base value and do not raise the event again.
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // The flag must be raised before the event fires. Otherwise a handler that sets this
            // property would start another broadcast.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            // Listeners are told before this instance stores the value, so during the callback the
            // getter still returns the old value.
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("INFORMATION_GAIN_OPTION", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.INFORMATION_GAIN_OPTION = value;
            // Clearing the flag re-enables broadcasting for the next top-level change. Every other
            // property setter below follows the same set, notify, store, clear order.
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.INFORMATION_GAIN_OPTION = value;
        }
      }

      /// <summary>
      /// Gets or sets the value of the Generalization threshold (Past) for IRL 
      /// Rules.
      /// </summary>
      public new double GENERALIZATION_THRESHOLD_1
      {
        get
        {
          return base.GENERALIZATION_THRESHOLD_1;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Same guard as the information gain setter. A nested set made from a handler only
            // stores the value.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("GENERALIZATION_THRESHOLD_1", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.GENERALIZATION_THRESHOLD_1 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.GENERALIZATION_THRESHOLD_1 = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the Generalization threshold (Future) for 
      /// IRLRules.
      /// </summary>
      public new double GENERALIZATION_THRESHOLD_2
      {
        get
        {
          return base.GENERALIZATION_THRESHOLD_2;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("GENERALIZATION_THRESHOLD_2", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.GENERALIZATION_THRESHOLD_2 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.GENERALIZATION_THRESHOLD_2 = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the Specialization Threshold (Past) for
      /// IRL Rules.
      /// </summary>
      public new double SPECIALIZATION_THRESHOLD_1
      {
        get
        {
          return base.SPECIALIZATION_THRESHOLD_1;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, new ParameterTuple("SPECIALIZATION_THRESHOLD_1", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.SPECIALIZATION_THRESHOLD_1 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.SPECIALIZATION_THRESHOLD_1 = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the Specialization Threshold (Future) for
      /// IRL Rules.
      /// </summary>
      public new double SPECIALIZATION_THRESHOLD_2
      {
        get
        {
          return base.SPECIALIZATION_THRESHOLD_2;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, new ParameterTuple("SPECIALIZATION_THRESHOLD_2", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.SPECIALIZATION_THRESHOLD_2 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.SPECIALIZATION_THRESHOLD_2 = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the C1 Threshold (Positive) for
      /// IRL Rules.
      /// </summary>
      public new double C1
      {
        get
        {
          return base.C1;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, new ParameterTuple("C1", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.C1 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.C1 = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the C2 Threshold (Positive) for
      /// IRL Rules.
      /// </summary>
      public new double C2
      {
        get
        {
          return base.C2;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, new ParameterTuple("C2", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.C2 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.C2 = value;
        }
      }
      /// <summary>
      /// Gets or sets the deletion density for IRL Rules.
      /// </summary>
      public new long DELETION_DENSITY
      {
        get
        {
          return base.DELETION_DENSITY;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("DELETION_DENSITY", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.DELETION_DENSITY = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.DELETION_DENSITY = value;
        }
      }

      /// <summary>
      /// Gets or sets the current UTILITY_OPTION for all action rules.
      /// </summary>
      public new UtilityOptions
        UTILITY_OPTION
      {
        get
        {
          return base.UTILITY_OPTION;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("UTILITY_OPTION", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.UTILITY_OPTION = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.UTILITY_OPTION = value;
        }
      }

      /// <summary>
      /// Gets or sets the current selection type for action rules.
      /// </summary>
      public new SelectionTypes
        SELECTION_TYPE
      {
        get
        {
          return base.SELECTION_TYPE;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("SELECTION_TYPE", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.SELECTION_TYPE = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.SELECTION_TYPE = value;
        }
      }

      /// <summary>
      /// Gets or sets the current benefit constant for action rules.
      /// </summary>
      public new double
        BENEFIT_CONSTANT
      {
        get
        {
          return base.BENEFIT_CONSTANT;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("BENEFIT_CONSTANT", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.BENEFIT_CONSTANT = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.BENEFIT_CONSTANT = value;
        }
      }

      /// <summary>
      /// Gets or sets the current cost constant for action rules.
      /// </summary>
      public new double
        COST_CONSTANT
      {
        get
        {
          return base.COST_CONSTANT;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("COST_CONSTANT", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.COST_CONSTANT = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.COST_CONSTANT = value;
        }
      }

      /// <summary>
      /// Gets or sets the current V parameter for the IRL refine method.
      /// </summary>
      public new double
        V
      {
        get
        {
          return base.V;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("V", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.V = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.V = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the Support Threshold (Past) for 
      /// IRL Rules.
      /// </summary>
      public new double C7
      {
        get
        {
          return base.C7;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, new ParameterTuple("C7", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.C7 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.C7 = value;
        }
      }
      /// <summary>
      /// Gets or sets the value of the Support Threshold (Future) for IRL Rules.
      /// </summary>
      public new double C8
      {
        get
        {
          return base.C8;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, new ParameterTuple("C8", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.C8 = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.C8 = value;
        }
      }
      /// <summary>
      /// Gets or sets the positive match threshold for K&R.
      /// </summary>
      public new double POSITIVE_MATCH_THRESHOLD
      {
        get
        {
          return base.POSITIVE_MATCH_THRESHOLD;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("POSITIVE_MATCH_THRESHOLD", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.POSITIVE_MATCH_THRESHOLD = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.POSITIVE_MATCH_THRESHOLD = value;
        }
      }
      /// <summary>
      /// Gets or sets the partial match threshold for K&R.
      /// </summary>
      public new double PARTIAL_MATCH_THRESHOLD
      {
        get
        {
          return base.PARTIAL_MATCH_THRESHOLD;
        }
        set
        {
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            // Set the flag first so the broadcast cannot recurse through this setter.
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("PARTIAL_MATCH_THRESHOLD", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.PARTIAL_MATCH_THRESHOLD = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.PARTIAL_MATCH_THRESHOLD = value;
        }
      }
      /// <summary>
      /// Gets or sets the default on threshold for K&R.  This value does not
      ///   actually change the value of PARTIAL_MATCH_THRESHOLD.  Only whenever 
      ///   PARTIAL_MATCH_ON is set to true is 
      ///   PARTIAL_MATCH_THRESHOLD = DEFAULT_PARTIAL_MATCH_ON_THRESHOLD.
      /// </summary>
      public new double DEFAULT_PARTIAL_MATCH_ON_THRESHOLD
      {
        get
        {
          return base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD;
        }
        set
        {
          if (IsGlobal)
          {
            // On a global instance, a nested set made during a broadcast still stores the value
            // but does not notify again.
            if (!ClarionComponentParameters.ParameterChange_EventInvoked)
            {
              ClarionComponentParameters.ParameterChange_EventInvoked = true;
              g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
                    new ParameterTuple("DEFAULT_PARTIAL_MATCH_ON_THRESHOLD", 
                        value, TimedEventArgs.Timings.NOW, -1l)));
              base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = value;
              ClarionComponentParameters.ParameterChange_EventInvoked = false;
            }
            else
              base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = value;
          }
          else
            base.DEFAULT_PARTIAL_MATCH_ON_THRESHOLD = value;
        }
      }
      /// <summary>
      /// Gets or sets the default off threshold for K&R.  This value does not
      ///   actually change the value of PARTIAL_MATCH_THRESHOLD.  Only whenever 
      ///   PARTIAL_MATCH_ON is set to false is 
      ///   PARTIAL_MATCH_THRESHOLD = DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD.
      /// </summary>
      public new double DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD
      {
        get
        {
          return base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD;
        }
        set
        {
          if (IsGlobal)
          {
            // On a global instance, a nested set made during a broadcast still stores the value
            // but does not notify again.
            if (!ClarionComponentParameters.ParameterChange_EventInvoked)
            {
              ClarionComponentParameters.ParameterChange_EventInvoked = true;
              g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
                    new ParameterTuple("DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD", 
                        value, TimedEventArgs.Timings.NOW, -1l)));
              base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = value;
              ClarionComponentParameters.ParameterChange_EventInvoked = false;
            }
            else
              base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = value;
          }
          else
            base.DEFAULT_PARTIAL_MATCH_OFF_THRESHOLD = value;
        }
      }
      /// <summary>
      /// Gets or sets whether the partial matching is on for K&R.
      /// </summary>
      public new bool PARTIAL_MATCH_ON
      {
        get
        {
          return base.PARTIAL_MATCH_ON;
        }
        set
        {
          // Setting this does not copy either default threshold into PARTIAL_MATCH_THRESHOLD here.
          // Any such coupling must come from the base class.
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("PARTIAL_MATCH_ON", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.PARTIAL_MATCH_ON = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.PARTIAL_MATCH_ON = value;
        }
      }
      /// <summary>
      /// Gets or sets the initial BLA level for K&R.
      /// </summary>
      public new double INITIAL_BLA
      {
        get
        {
          return base.INITIAL_BLA;
        }
        set
        {
          // Set the flag first so the broadcast cannot recurse through this setter.
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("INITIAL_BLA", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.INITIAL_BLA = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.INITIAL_BLA = value;
        }
      }
      /// <summary>
      /// Gets or sets C for K&R.
      /// </summary>
      public new double C
      {
        get
        {
          return base.C;
        }
        set
        {
          // Set the flag first so the broadcast cannot recurse through this setter.
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("C", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.C = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.C = value;
        }
      }
      /// <summary>
      /// Gets or sets D for K&R.
      /// </summary>
      public new double D
      {
        get
        {
          return base.D;
        }
        set
        {
          // Set the flag first so the broadcast cannot recurse through this setter.
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("D", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.D = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.D = value;
        }
      }
      /// <summary>
      /// Gets or sets the subsumption weight for K&R.
      /// </summary>
      public new double WEIGHT
      {
        get
        {
          return base.WEIGHT;
        }
        set
        {
          // Set the flag first so the broadcast cannot recurse through this setter.
          if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
          {
            ClarionComponentParameters.ParameterChange_EventInvoked = true;
            g_IRLRule_pEvent(this, new ParameterChangeRequestedEventArgs(-1l, null, 
              new ParameterTuple("WEIGHT", 
                  value, TimedEventArgs.Timings.NOW, -1l)));
            base.WEIGHT = value;
            ClarionComponentParameters.ParameterChange_EventInvoked = false;
          }
          else
            base.WEIGHT = value;
        }
      }
    }

    /// <summary>
    /// A factory for generating new IRLRules.
    /// </summary>
    public class IRLRuleFactory : IActionRuleFactory<IRLRule>
    {
      /// <summary>
      /// Creates a new IRLRule.
      /// </summary>
      /// <param name="parameters">The parameters to initialize the IRLRule with.
      ///   One of the parameters MUST be of type SupportCalculator.</param>
      /// <returns>The new IRLRule.</returns>
      public IRLRule Generate(params object[] parameters)
      {
        PositiveMatchDeterminer matchMethod = null;
        ActionChunk actionChunk = null;
        SupportCalculator supportMethod = null;
        RuleGeneralizer<IRLRule> generalizationMethod = null;
        RuleSpecializer<IRLRule> specializationMethod = null;
        DeletionChecker deletionMethod = null;
        EligibilityChecker elMethod = null;
        IRLRuleParameters pars = null;

        // Arguments are sorted by runtime type, so their order does not matter. If two arguments
        // share a type, the later one wins. Values of any unlisted type, and nulls, are silently
        // skipped. The else-if chain means an object matching several types goes to the first
        // branch only.
        foreach (object o in parameters)
        {
          if (o is ActionChunk)
          {
            actionChunk = (ActionChunk)o;
          }
          else if (o is PositiveMatchDeterminer)
          {
            matchMethod = (PositiveMatchDeterminer)o;
          }
          else if (o is SupportCalculator)
          {
            supportMethod = (SupportCalculator)o;
          }
          else if (o is RuleGeneralizer<IRLRule>)
          {
            generalizationMethod = (RuleGeneralizer<IRLRule>)o;
          }
          else if (o is RuleSpecializer<IRLRule>)
          {
            specializationMethod = (RuleSpecializer<IRLRule>)o;
          }
          else if (o is DeletionChecker)
          {
            deletionMethod = (DeletionChecker)o;
          }
          else if (o is EligibilityChecker)
          {
            elMethod = (EligibilityChecker)o;
          }
          else if (o is IRLRuleParameters)
          {
            pars = (IRLRuleParameters)o;
          }
        }
        // The action chunk is the only input besides the calculator with no default, so a missing
        // chunk is rejected.
        if (actionChunk == default(Chunk))
        {
          throw new ArgumentException("The action chunk associated with the " +
           "rule MUST be specified as a parameter for the rule to be generated.");
        }
        // A rule with no calculator could not compute support at all, so this fails early instead
        // of when support is first requested.
        if (supportMethod == null)
        {
          throw new ArgumentException("You MUST specify a SupportCalculator " +
            "delegate to initialize an IRL rule.");
        }
        // The rule always receives its own non-global copy, either of the global set or of the
        // supplied set. Later edits to the source instance do not reach this rule, and the copy
        // does not subscribe to global change events.
        if (pars == null)
          pars = new IRLRuleParameters(GlobalParameters);
        else
          pars = new IRLRuleParameters(pars);
        IRLRule ir = new IRLRule(pars, actionChunk,  supportMethod, matchMethod, 
          generalizationMethod, specializationMethod, deletionMethod, elMethod);
        // The recorded inputs let the same rule be regenerated later. They hold the copied
        // parameters rather than the caller's instance.
        List<object> inputs = new List<object>();

        // The three required inputs are always recorded first, in the order parameters,
        // calculator, chunk.
        inputs.Add(pars);
        inputs.Add(supportMethod);
        inputs.Add(actionChunk);

        // Only optional inputs that were actually supplied are recorded. With none, the array has
        // exactly three entries.
        if (matchMethod != null)
          inputs.Add(matchMethod);
        if (generalizationMethod != null)
          inputs.Add(generalizationMethod);
        if (specializationMethod != null)
          inputs.Add(specializationMethod);
        if (deletionMethod != null)
          inputs.Add(deletionMethod);
        if (elMethod != null)
          inputs.Add(elMethod);
        
        ir.FactoryParameters = inputs.ToArray();

        return (ir);
      }
    }
    /// <summary>
    /// Gets an instance of the <seealso cref="IRLRuleFactory"/> to automate
    /// creation of new <seealso cref="IRLRule"/> instances.
    /// </summary>
    public static IRLRuleFactory Factory
    {
      get { return (factory); }
    }
    /// <summary>
    /// Gets the collection of Rule Variations for this IRLRule.
    /// </summary>
    public new ICollection<IRLRule> Variations
    {
      get { return (base.Variations); }
    }
    /// <summary>
    /// Gets the global set of parameters for IRLRule instances.
    /// </summary>
    public static IRLRuleParameters GlobalParameters
    {
      get
      {
        return g_p;
      }
    }
    /// <summary>
    /// Internal wrapper method to serialize the static field as an instance member.
    /// </summary>
    [DataMember(Name = "GlobalParametersInstance")]
    private IRLRuleParameters GlobalParametersSerialization
    {
      get
      {
        // This exposes the static global set as an instance member, so it can travel with any
        // serialized rule.
        return g_p;
      }
      set
      {
        // Deserializing any rule replaces the global set for every rule in the process, including
        // rules that still hold copies taken from the previous set.
        g_p = value;
      }
    }
    /// <summary>
    /// Gets the set of parameters for this IRLRule instance. The returned 
    ///   instance of RuleParameters will be that which was passed in to the 
    ///   constructor when creating an instance of IRLRule.
    /// </summary>
    public new IRLRuleParameters Parameters
    {
      get
      {
        // The cast holds because the only constructor takes IRLRuleParameters, and the factory
        // always passes a copy of that type.
        return ((IRLRuleParameters)(base.Parameters));
      }
    }
  }
}
