/*
 * Defines a drive type and the factory that builds it, plus a parameter set whose global instances
 * raise a shared event when changed. Generate sorts its loosely typed arguments by runtime type
 * and requires an agent Guid and an initial deficit. It then builds a fresh non-global parameter
 * set from either the caller's set or the static global set, fills in an unspecified drive system,
 * and calls the protected constructor. Setting a property on a global parameter set raises the
 * static event before storing the value, and a flag stops nested sets from raising it again.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using System.Runtime.Serialization;

namespace Clarion.Framework
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506", Justification = "This complexity is required by right by the framework.")]
    [DataContract(Namespace = "CLARIONLibrary")]
    public class RestDrive : Drive
    {
        #region Constructors

        /// <summary>
        /// Protected, so code outside this class and its subclasses cannot construct instances;
        /// within this file only the nested factory's Generate calls it, after validating its
        /// arguments.
        /// </summary>
        protected RestDrive(Guid agentID, RestDriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null)
            : base(agentID, pars, initialDeficit, deficitChangeMethod)
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// The factory that generates rest drives.
        /// </summary>
        public static RestDriveFactory Factory { get { return factory; } }

        /// <summary>
        /// Static defaults shared by every drive of this type; Generate uses them as the source for
        /// a new parameter set when the caller passes none.
        /// </summary>
        public static RestDriveParameters GlobalParameters
        {
            get { return g_p; }
        }

        //Used for serialization
        [DataMember(Name = "GlobalParametersInstance")]
        private RestDriveParameters GlobalParametersSerialization
        {
            // Although serialized as an instance member, this property reads and writes the static
            // field, so deserializing any drive replaces the global parameters for the whole type.
            get { return g_p; }
            set { g_p = value; }
        }

        /// <summary>
        /// The cast holds for drives built here, because the only constructor accepts nothing but
        /// this parameter type.
        /// </summary>
        public new RestDriveParameters Parameters
        {
            get { return (RestDriveParameters)base.Parameters; }
        }
        #endregion

        #region private
        private static readonly RestDriveFactory factory = new RestDriveFactory();
        /// <summary>
        /// Constructed with isGlobal true, so its constructor subscribes its handler to the static
        /// change event.
        /// </summary>
        private static RestDriveParameters g_p = new RestDriveParameters(true);
        #endregion

        #region nested classes
        [DataContract(Namespace = "CLARIONLibrary")]public class RestDriveParameters : Drive.DriveParameters
        {
            #region private
            /// <summary>
            /// Static and shared by every global instance; each one built or deserialized adds its
            /// own handler.
            /// </summary>
            private static event EventHandler<ParameterChangeRequestedEventArgs> g_RestDrive_pEvent;
            #endregion

            #region Constructors

            public RestDriveParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                if (IsGlobal)
                    g_RestDrive_pEvent += Global_OnParameterChanged;
            }

            public RestDriveParameters(RestDriveParameters p, bool isGlobal = false) : base(p, isGlobal)
            {
                if (IsGlobal)
                    g_RestDrive_pEvent += Global_OnParameterChanged;
            }

            /// <summary>
            /// Deserialization does not run the constructors, so a global instance read from a
            /// stream subscribes to the event here instead.
            /// </summary>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                if (IsGlobal)
                {
                    g_RestDrive_pEvent += Global_OnParameterChanged;
                }
            }
            #endregion

            #region Properties
            public new double DEFICIT_CHANGE_RATE
            {
                get
                {
                    return base.DEFICIT_CHANGE_RATE;
                }

                set
                {
                    // Example: setting DRIVE_GAIN to 2.0 on a global set sets the flag, raises the
                    // event with the tuple ("DRIVE_GAIN", 2.0, NOW, -1), then stores the value and
                    // clears the flag; if a handler sets a property on this instance meanwhile,
                    // the flag routes that set straight to the base.
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;

                        // In this branch the instance is global, so its own constructor or
                        // deserialization hook has already subscribed a handler and the event is
                        // not null.
                        g_RestDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DEFICIT_CHANGE_RATE", value, TimedEventArgs.Timings.NOW, -1)));

                        base.DEFICIT_CHANGE_RATE = value;

                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DEFICIT_CHANGE_RATE = value;
                }
            }
            public new double DRIVE_GAIN
            {
                get
                {
                    return base.DRIVE_GAIN;
                }

                set
                {
                    // Same raise-then-store pattern as DEFICIT_CHANGE_RATE, guarded by the same
                    // flag.
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;

                        g_RestDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DRIVE_GAIN", value, TimedEventArgs.Timings.NOW, -1)));

                        base.DRIVE_GAIN = value;

                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_GAIN = value;
                }
            }
            public new double BASELINE
            {
                get
                {
                    return base.BASELINE;
                }

                set
                {
                    // Same guarded pattern, reporting the parameter name BASELINE.
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;

                        g_RestDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("BASELINE", value, TimedEventArgs.Timings.NOW, -1)));

                        base.BASELINE = value;

                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.BASELINE = value;
                }
            }
            public new MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM
            {
                get
                {
                    return base.DRIVE_SYSTEM;
                }

                set
                {
                    // Same guarded pattern; the tuple carries the enum value rather than a double.
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;

                        g_RestDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DRIVE_SYSTEM", value, TimedEventArgs.Timings.NOW, -1)));

                        base.DRIVE_SYSTEM = value;

                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_SYSTEM = value;
                }
            }
            #endregion
        }

        [SuppressMessage("Microsoft.Design", "CA1034", Justification = "This type is needed for generic support in the framework.")]
        [SuppressMessage("Microsoft.Design", "CA1001", Justification = "The drive factory never holds references to any drives it produces.  Therefore, it doesn't need to be IDisposable.")]
        public class RestDriveFactory : IDriveFactory<RestDrive>
        {
            /// <summary>
            /// Arguments may come in any order; when several share a type, the last one wins, and
            /// arguments of unrecognized types are ignored.
            /// </summary>
            public RestDrive Generate(params object[] parameters)
            {
                Guid agentID = Guid.Empty;

                //Using default values here is intentional--the framework checks to see if the values are legal before calling generate.
                double? initialDeficit = -1;
                DeficitChangeProcessor deficitChangeMethod = null;
                RestDriveParameters pars = null;
                MotivationalSubsystem.DriveSystemSpecifications driveSystem = MotivationalSubsystem.DriveSystemSpecifications.AVOIDANCE;

                // Declaring the loop variable as dynamic lets each matched object be assigned to a
                // typed local without an explicit cast; only a boxed double counts as a deficit,
                // so a boxed int is skipped.
                foreach (dynamic o in parameters)
                {
                    if (o is double)
                        initialDeficit = o;
                    else if (o is DeficitChangeProcessor)
                        deficitChangeMethod = o;
                    else if (o is RestDriveParameters)
                        pars = o;
                    else if (o is MotivationalSubsystem.DriveSystemSpecifications)
                        driveSystem = o;
                    else if (o is Guid)
                        agentID = o;
                }

                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");
                // -1 marks a missing deficit, so an explicit initial deficit of -1.0 is rejected
                // as well.
                if (initialDeficit == -1)
                    throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");

                // Both branches produce a new non-global set, so changes made to the new drive's
                // parameters never raise the global event.
                if (pars == null)
                    pars = new RestDriveParameters(g_p, false);
                else
                    pars = new RestDriveParameters(pars, false);

                // The drive-system argument, which defaults to AVOIDANCE, applies only when the
                // copied parameters leave the system UNSPECIFIED; because the set is non-global,
                // this assignment skips the event.
                if (pars.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    pars.DRIVE_SYSTEM = driveSystem;

                // The cast cannot fail, because initialDeficit starts at -1 and is only ever
                // assigned doubles, so it is never null.
                return new RestDrive(agentID, pars, (double)initialDeficit, deficitChangeMethod);
            }
        }
        #endregion
    }
}
