using System;
using System.Collections.Generic;
using System.Linq;
using Clarion.Framework;
using Clarion.Framework.Core;
using Clarion.Framework.Extensions.Templates;
using Clarion.Framework.Extensions.Actions;
using Clarion.Framework.Templates;

namespace Clarion.Framework.Extensions
{
    /// <summary>
    /// CLARION LibraryExtensionElement designed to modify the level probability settings of a specified agent's 
    /// ActionCenterModule's (ACS) subsystems, based upon the agent's MCS's eligibility measures
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "CLARIONLibrary")]
    public class ACSLevelProbabilitySettingEquation : GenericEquation
    {
        /// <summary>
        /// The global parameters of the entire class
        /// </summary>
        private static ACSLevelProbabilitySettingEquationParameters g_p = new ACSLevelProbabilitySettingEquationParameters(true);

        /// <summary>
        /// The static factory instance for the class
        /// </summary>
        private static readonly ACSLevelProbabilitySettingEquationFactory factory = new
            ACSLevelProbabilitySettingEquationFactory();

        /// <summary>
        /// Initializes a new instance of the <see cref="ACSLevelProbabilitySettingEquation"/> class, using the specified parameters and eligibility checker
        /// </summary>
        /// <param name="targetAgent">The agent whose ACS the equation will manipulate</param>
        /// <param name="pars">The parameters used to set up the equation instance</param>
        /// <param name="elChecker">The eligibility checker that determines when this equation should/shouldn't perform its equation</param>
        protected ACSLevelProbabilitySettingEquation(Agent targetAgent, ACSLevelProbabilitySettingEquationParameters pars,
            EligibilityChecker elChecker = null)
            : base(pars, null, elChecker)
        {
            // The base class runs this delegate as the equation body.
            Equation = LevelProbabilityEquation;

            var parameterChanges = World.NewParameterChangeActionChunk();

            // The two tuple names added here must match the names tested in
            // LevelProbabilityEquation, or the equation finds nothing to write. Both changes are
            // applied at the CHOOSE_ACTION timing of the target agent's ACS.
            parameterChanges.Add(targetAgent.ACS, "MCS_BL_SELECTION_MEASURE", null, TimedEventArgs.Timings.CHOOSE_ACTION);
            parameterChanges.Add(targetAgent.ACS, "MCS_RER_SELECTION_MEASURE", null, TimedEventArgs.Timings.CHOOSE_ACTION);
            Output.AddRange(parameterChanges);
        }

        /// <summary>
        /// The level probability equation which modifies the level probability setting of ACS subsystems, via manipulation of 
        /// MCS measures
        /// </summary>
        /// <param name="input">The input collection of fresh activations</param>
        /// <param name="output">The output collection of activations, which this equation will append target candidate parameters to</param>
        public void LevelProbabilityEquation(ActivationCollection input,
           ActivationCollection output)
        {
            // Max throws InvalidOperationException when the input collection is empty, so the
            // equation needs at least one activation to run. Only the strongest input activation
            // feeds the quadratic; all other inputs are ignored.
            var maxAct = input.UnboxedCollection.Max(t => t.Value);

            // The output is copied with ToList before the loop because assigning output[d] below
            // writes into the same collection that is being walked.
            foreach (var ao in output.ToList())
            {
                var d = ao.WORLD_OBJECT.AsDimensionValuePair;

                // Only outputs whose dimension value wraps a ParameterTuple are set; any other
                // output entry is left untouched.
                if (d.Value.AsIComparable is ParameterTuple)
                {
                    // The two measures are complements of one quadratic, so they always sum to 1.
                    // With the defaults A=-0.4, B=0.2, C=0.6 and maxAct=1, the RER measure is
                    // -0.4+0.2+0.6=0.4 and the BL measure is 0.6. At maxAct=0 they are 0.6 and
                    // 0.4. Nothing clamps the result to 0..1, so other coefficients can push
                    // either measure outside that range.
                    if (((ParameterTuple)d.Value.AsIComparable).NAME == "MCS_BL_SELECTION_MEASURE")
                        output[d] = 1 - ((Parameters.A * Math.Pow(maxAct, 2)) + (Parameters.B * maxAct) + Parameters.C);
                    else if (((ParameterTuple)d.Value.AsIComparable).NAME == "MCS_RER_SELECTION_MEASURE")
                        output[d] = ((Parameters.A * Math.Pow(maxAct, 2)) + (Parameters.B * maxAct) + Parameters.C);
                }
            }
        }

        #region Static and accessible instances

        /// <summary>
        /// Gets the global parameters.
        /// </summary>
        /// <value>The global parameters.</value>
        public static ACSLevelProbabilitySettingEquationParameters GlobalParameters
        {
            get { return g_p; }
        }

        /// <summary>
        /// Gets or sets the global parameters' serialization object. This is not for general use, refer to <see cref="ACSLevelProbabilitySettingEquation.GlobalParameters" />.
        /// </summary>
        /// <value>The global parameters' serialization object.</value>
        [System.Runtime.Serialization.DataMember(Name = "GlobalParametersInstance")]
        private ACSLevelProbabilitySettingEquationParameters GlobalParametersSerialization
        {
            get { return g_p; }
            // Deserializing an instance replaces the class-wide global parameters. Any equation
            // that later falls back to GlobalParameters picks up the loaded coefficients.
            set { g_p = value; }
        }

        /// <summary>
        /// Gets the factory instance for this class
        /// </summary>
        /// <value>The factory.</value>
        public static ACSLevelProbabilitySettingEquationFactory Factory
        {
            get { return factory; }
        }

        #endregion Static and accessible instances

        /// <summary>
        /// Gets the parameters for the class instance
        /// </summary>
        /// <value>The parameters.</value>
        public new ACSLevelProbabilitySettingEquationParameters Parameters
        {
            get
            {
                // This is safe only because the constructor always receives an
                // ACSLevelProbabilitySettingEquationParameters, which the base stores.
                return (ACSLevelProbabilitySettingEquationParameters)base.Parameters;
            }
        }

        #region Parameters and Factory Classes

        /// <summary>
        /// Class ACSLevelProbabilitySettingEquationParameters.
        /// </summary>
        [System.Runtime.Serialization.DataContract(Namespace = "CLARIONLibrary")]
        public class ACSLevelProbabilitySettingEquationParameters : GenericEquationParameters
        {
            /// <summary>
            /// The a
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "A")]
            public double a = -.4;

            /// <summary>
            /// The b
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "B")]
            public double b = .2;

            /// <summary>
            /// The c
            /// </summary>
            [System.Runtime.Serialization.DataMember(Name = "C")]
            public double c = .6;

            /// <summary>
            /// Initializes a new instance of the <see cref="ACSLevelProbabilitySettingEquationParameters"/> class.
            /// </summary>
            public ACSLevelProbabilitySettingEquationParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                // Only the global instance subscribes to the class-wide event. Local copies stay
                // independent of later global changes unless a handler updates them.
                if (IsGlobal)
                    g_ACSLevelProbabilitySettingEquation_pEvent += Global_OnParameterChanged;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="ACSLevelProbabilitySettingEquationParameters"/> class.
            /// </summary>
            /// <param name="p"><see cref="ACSLevelProbabilitySettingEquationParameters"/></param>
            public ACSLevelProbabilitySettingEquationParameters(ACSLevelProbabilitySettingEquationParameters p, bool isGlobal = false)
                : base(p, isGlobal)
            {
                // The indentation is misleading: only the subscription is conditional. A, B and C
                // are copied from p whether or not the new instance is global.
                if (IsGlobal)
                    g_ACSLevelProbabilitySettingEquation_pEvent += Global_OnParameterChanged;

                    // These assignments go through the property setters, so a global copy raises
                    // the change event for each value copied.
                    A = p.A;
                    B = p.B;
                    C = p.C;
            }

            /// <summary>
            /// Metod that runs when object completes deserialization
            /// </summary>
            /// <param name="sc"></param>
            [System.Runtime.Serialization.OnDeserialized]
            private void CompleteDeserialization(System.Runtime.Serialization.StreamingContext sc)
            {
                // Deserialization does not run constructors, so the subscription is restored here
                // for a deserialized global instance.
                if (IsGlobal)
                {
                    g_ACSLevelProbabilitySettingEquation_pEvent += Global_OnParameterChanged;
                }

            }

            /// <summary>
            /// <see cref="ACSLevelProbabilitySettingEquationParameters"/>
            /// </summary>
            public virtual double A
            {
                get { return a; }
                set
                {
                    // ParameterChange_EventInvoked is a shared guard. While a global change is
                    // being broadcast, setters reached from the event handlers take the plain
                    // branch, so the broadcast does not recurse. Only the global instance
                    // broadcasts; per-instance copies just store the value.
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        // The -1 and null arguments to ParameterChangeRequestedEventArgs are
                        // passed the same way in every setter of this class.
                        g_ACSLevelProbabilitySettingEquation_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("A", value, Clarion.Framework.Core.TimedEventArgs.Timings.NOW)));
                        // The event is raised before the field is written. Handlers that read this
                        // instance during the event still see the old value.
                        this.a = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.a = value;
                }
            }

            /// <summary>
            /// <see cref="ACSLevelProbabilitySettingEquationParameters"/>
            /// </summary>
            public virtual double B
            {
                get { return b; }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_ACSLevelProbabilitySettingEquation_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("B", value, Clarion.Framework.Core.TimedEventArgs.Timings.NOW)));
                        this.b = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.b = value;
                }
            }

            /// <summary>
            /// <see cref="ACSLevelProbabilitySettingEquationParameters"/>
            /// </summary>
            public virtual double C
            {
                get { return c; }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_ACSLevelProbabilitySettingEquation_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("C", value, Clarion.Framework.Core.TimedEventArgs.Timings.NOW)));
                        this.c = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        this.c = value;
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether this equation is eligibile.
            /// </summary>
            /// <value><c>true</c> if eligibile; otherwise, <c>false</c>.</value>
            public new bool ELIGIBILITY
            {
                get { return base.ELIGIBILITY; }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_ACSLevelProbabilitySettingEquation_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("ELIGIBILITY", value, Clarion.Framework.Core.TimedEventArgs.Timings.NOW)));
                        base.ELIGIBILITY = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.ELIGIBILITY = value;
                }
            }

            /// <summary>
            /// Gets or sets the maximum value of the activation of the equations output.
            /// </summary>
            /// <value>The maximum activation.</value>
            public new double MAX_ACTIVATION
            {
                get { return base.MAX_ACTIVATION; }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_ACSLevelProbabilitySettingEquation_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("MAX_ACTIVATION", value, Clarion.Framework.Core.TimedEventArgs.Timings.NOW)));
                        base.MAX_ACTIVATION = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.MAX_ACTIVATION = value;
                }
            }

            /// <summary>
            /// Gets or sets the minimum value of the activation of the equations output.
            /// </summary>
            /// <value>The minimum activation.</value>
            public new double MIN_ACTIVATION
            {
                get { return base.MIN_ACTIVATION; }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_ACSLevelProbabilitySettingEquation_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("MIN_ACTIVATION", value, Clarion.Framework.Core.TimedEventArgs.Timings.NOW)));
                        base.MIN_ACTIVATION = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else
                        base.MIN_ACTIVATION = value;
                }
            }

            /// <summary>
            /// Global parameter change event for the ACSLevelProbabilitySettingEquation class.
            /// </summary>
            private static event EventHandler<ParameterChangeRequestedEventArgs> g_ACSLevelProbabilitySettingEquation_pEvent;
        }

        /// <summary>
        /// Class ACSLevelProbabilitySettingEquationFactory.
        /// </summary>
        public class ACSLevelProbabilitySettingEquationFactory : IimplicitComponentFactory<ACSLevelProbabilitySettingEquation>
        {
            /// <summary>
            /// Generates the ACSLevelProbabilitySettingEquation instance with specified formal parameters.
            /// </summary>
            /// <param name="parameters">The formal parameters.</param>
            /// <returns>ACSLevelProbabilitySettingEquation.</returns>
            /// <exception cref="System.ArgumentException">You must specify the target agent for whose ACS the level probability setting equation is intended to manipulate</exception>
            public ACSLevelProbabilitySettingEquation Generate(params object[] parameters)
            {
                // Only the agent is required; a missing checker or missing parameters fall back to
                // null or to the globals.
                Agent targetAgent = null;
                EligibilityChecker el = null;
                ACSLevelProbabilitySettingEquationParameters pars = null;

                //pull input values
                foreach (object o in parameters)
                {
                    // Arguments are matched by type, in any order. If several arguments have the
                    // same type, the last one wins, and arguments of other types are ignored
                    // silently.
                    if (o is Agent)
                        targetAgent = (Agent)o;

                    if (o is EligibilityChecker)
                        el = (EligibilityChecker)o;

                    if (o is ACSLevelProbabilitySettingEquationParameters)
                        pars = (ACSLevelProbabilitySettingEquationParameters)o;
                }

                //Sort inputs for errors
                if (targetAgent == null)
                    throw new ArgumentException("You must specify the target agent for whose ACS the level probability setting equation is intended to manipulate");

                // Both branches make a new non-global copy, so later edits to the caller's object
                // or to the globals do not reach this equation. A snapshot of the globals is taken
                // when Generate runs.
                if (pars == null)
                    pars = new ACSLevelProbabilitySettingEquationParameters(GlobalParameters);
                else
                    pars = new ACSLevelProbabilitySettingEquationParameters(pars);

                //Call constructor with provided inputs
                ACSLevelProbabilitySettingEquation equation = new ACSLevelProbabilitySettingEquation(targetAgent, pars, el);

                //Record the parameters used to generate this instance
                List<object> pList = new List<object>();

                // FactoryParameters records the copied parameters, not the object the caller
                // passed in. The eligibility checker is added only when one was given.
                pList.Add(targetAgent);
                pList.Add(pars);

                if (el != null)
                    pList.Add(el);

                equation.FactoryParameters = pList.ToArray();

                return equation;
            }
        }

        #endregion Parameters and Factory Classes
    }
}
