/*
 * Defines a drive type and the shared machinery for building it and tuning its parameters. A
 * static factory builds drives from loosely typed arguments: it requires an agent Guid and an
 * initial deficit, copies either the supplied parameters or the static global parameter set, and
 * fills in the drive system when the copy leaves it unspecified. The nested parameter class keeps
 * one static event. Each parameter set constructed or deserialized as global subscribes its
 * handler to that event. Setting a property on a global set raises the event before storing the
 * value, and an instance flag stops the raise from repeating while handlers run.
 */
using System;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// Belongingness Drive 
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "CLARIONLibrary")]
    public class AffiliationBelongingnessDrive : Drive
    {
        /// <summary>
        /// A constant factory that can be used to provide a consistent method of
        /// generating drive instances.
        /// </summary>
        private static readonly AffiliationBelongingnessDriveFactory factory = new AffiliationBelongingnessDriveFactory();
        /// <summary>
        /// Returns the global factory to generate affiliation and belongingness drives.
        /// </summary>
        public static AffiliationBelongingnessDriveFactory Factory
        {
            get
            {
                return factory;
            }
        }
        /// <summary>
        /// The default parameter set, created as global so it subscribes to the change event when
        /// the type initializes; the factory copies it whenever no parameter set is passed in.
        /// </summary>
        private static AffiliationBelongingnessDriveParameters g_p = new AffiliationBelongingnessDriveParameters(isGlobal: true);
        /// <summary>
        /// Gets the set of drive parameters that is the default set against which all other affiliation and belongingness drive instances are compared.
        /// </summary>
        public static AffiliationBelongingnessDriveParameters GlobalParameters
        {
            get
            {
                return g_p;
            }
        }

        /// <summary>
        /// The serializer reads and writes the static global set through this member, so
        /// deserializing any drive replaces the global set used by later factory calls.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "GlobalParametersInstance")]
        private AffiliationBelongingnessDriveParameters GlobalParametersSerialization
        {
            get { return g_p; }
            set { g_p = value; }
        }

        #region DRIVE CONSTRUCTION

        /// <summary>
        /// The factory passes a fresh parameter copy here, so a drive does not share its parameter
        /// object with the global set or with the caller.
        /// </summary>
        protected AffiliationBelongingnessDrive(Guid agentID,
            AffiliationBelongingnessDriveParameters pars,
            double initialDeficit,
            DeficitChangeProcessor deficitChangeMethod = null)
            : base(agentID, pars, initialDeficit, deficitChangeMethod)
        {
        }
        #endregion

        #region Parameters

        [System.Runtime.Serialization.DataContract(Namespace = "CLARIONLibrary")]
        public class AffiliationBelongingnessDriveParameters : DriveParameters
        {

            /// <summary>
            /// Static, so one event is shared by every instance of this parameter class; only
            /// global sets subscribe to it.
            /// </summary>
            private static event EventHandler<Core.ParameterChangeRequestedEventArgs> g_AffiliationBelongingnessDrive_pEvent;

            public AffiliationBelongingnessDriveParameters(bool isGlobal = false) : base(isGlobal)
            {
                // Non-global sets never subscribe, so raising the event reaches only global sets.
                if (IsGlobal)
                    g_AffiliationBelongingnessDrive_pEvent += this.Global_OnParameterChanged;
            }
            public AffiliationBelongingnessDriveParameters(AffiliationBelongingnessDriveParameters p, bool isGlobal = false) : base(p, isGlobal)
            {
                if (IsGlobal)
                    g_AffiliationBelongingnessDrive_pEvent += this.Global_OnParameterChanged;
            }
            /// <summary>
            /// Deserialization does not run these constructors, so a global set restored from a
            /// stream subscribes here instead.
            /// </summary>
            [System.Runtime.Serialization.OnDeserialized]
            private void CompleteDeserialization(System.Runtime.Serialization.StreamingContext sc)
            {
                if (IsGlobal)
                {
                    g_AffiliationBelongingnessDrive_pEvent += this.Global_OnParameterChanged;
                }
            }
            /// <summary>
            /// On a global set, the setter raises the event with the parameter name and value, then
            /// stores the value. The flag makes any set made during the handlers fall to the plain
            /// store. Because `new` hides the base property, an assignment through a
            /// DriveParameters-typed reference uses the base setter and raises nothing.
            /// </summary>
            new public double DEFICIT_CHANGE_RATE
            {
                get { return base.DEFICIT_CHANGE_RATE; }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AffiliationBelongingnessDrive_pEvent(this, new Core.ParameterChangeRequestedEventArgs(-1, null, new Core.ParameterTuple("DEFICIT_CHANGE_RATE", value)));
                        base.DEFICIT_CHANGE_RATE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else base.DEFICIT_CHANGE_RATE = value;
                }
            }
            /// <summary>
            /// Same raise-then-store sequence as DEFICIT_CHANGE_RATE, tagged "DRIVE_GAIN".
            /// </summary>
            new public double DRIVE_GAIN
            {
                get { return base.DRIVE_GAIN; }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AffiliationBelongingnessDrive_pEvent(this, new Core.ParameterChangeRequestedEventArgs(-1, null, new Core.ParameterTuple("DRIVE_GAIN", value)));
                        base.DRIVE_GAIN = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else base.DRIVE_GAIN = value;
                }
            }
            /// <summary>
            /// Same raise-then-store sequence, tagged "BASELINE".
            /// </summary>
            new public double BASELINE
            {
                get { return base.BASELINE; }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AffiliationBelongingnessDrive_pEvent(this, new Core.ParameterChangeRequestedEventArgs(-1, null, new Core.ParameterTuple("BASELINE", value)));
                        base.BASELINE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else base.BASELINE = value;
                }
            }
            /// <summary>
            /// Same raise-then-store sequence, tagged "DRIVE_SYSTEM".
            /// </summary>
            new public MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM
            {
                get { return base.DRIVE_SYSTEM; }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AffiliationBelongingnessDrive_pEvent(this, new Core.ParameterChangeRequestedEventArgs(-1, null, new Core.ParameterTuple("DRIVE_SYSTEM", value)));
                        base.DRIVE_SYSTEM = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else base.DRIVE_SYSTEM = value;
                }
            }
        }

        /// <summary>
        /// Typed view over the base parameters; the cast holds because the constructor only accepts
        /// this parameter type.
        /// </summary>
        public new AffiliationBelongingnessDriveParameters Parameters
        {
            get { return (AffiliationBelongingnessDriveParameters)base.Parameters; }
        }

        #endregion
        #region factory
        public class AffiliationBelongingnessDriveFactory : IDriveFactory<AffiliationBelongingnessDrive>
        {

            /// <summary>
            /// Arguments may come in any order and are matched by runtime type. A later argument of
            /// the same type overwrites an earlier one, and unrecognized types are ignored. For
            /// example, Generate(agentId, 0.5) yields a deficit of 0.5, copied global parameters
            /// and no deficit change processor.
            /// </summary>
            public AffiliationBelongingnessDrive Generate(params object[] parameters)
            {
                Guid AgentID = Guid.Empty; // Should never be the case that this GUID applies to the container agent since the Drives cannot be attached to multiple agents.
                double init = -1;
                DeficitChangeProcessor method = null;
                AffiliationBelongingnessDriveParameters iPars = null;
                MotivationalSubsystem.DriveSystemSpecifications driveSystem = MotivationalSubsystem.DriveSystemSpecifications.BOTH;

                // Using `dynamic` lets each object be assigned to a typed local without a cast. An
                // int is not a Double, so an initial deficit written as 1 is skipped and triggers
                // the missing-deficit error.
                foreach (dynamic par in parameters)
                {
                    if (par is Double)
                    {
                        init = par;
                    }
                    else if (par is DeficitChangeProcessor)
                    {
                        method = par;
                    }
                    else if (par is AffiliationBelongingnessDriveParameters)
                    {
                        iPars = par;
                    }
                    else if (par is MotivationalSubsystem.DriveSystemSpecifications)
                    {
                        driveSystem = par;
                    }
                    else if (par is Guid)
                    {
                        AgentID = par;
                    }
                }

                if (AgentID == Guid.Empty) throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");

                // -1 serves as the "not given" marker, so an explicit deficit of -1.0 is rejected
                // as well.
                if (init == -1) throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");

                // Both branches copy, and the copy is non-global, so later edits to the drive's
                // parameters raise no event and do not touch the caller's set.
                if (iPars == null)
                    iPars = new AffiliationBelongingnessDriveParameters(g_p);
                else
                    iPars = new AffiliationBelongingnessDriveParameters(iPars);

                // The drive system argument, which defaults to BOTH, is used only when the copied
                // parameters leave the drive system unspecified; it never overrides a value
                // already set.
                if (iPars.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    iPars.DRIVE_SYSTEM = driveSystem;

                return new AffiliationBelongingnessDrive(AgentID, iPars, init, method);
            }
        }
        #endregion
    }
}
