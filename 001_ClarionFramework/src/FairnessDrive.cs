/*
 * Defines the fairness drive together with its parameter set and a factory that builds instances.
 * A single static parameter object flagged global serves as the template. Generate copies that
 * template when the caller passes no parameters, and otherwise copies the caller's object, so each
 * generated drive holds its own non-global parameter instance. Setting a property on the global
 * instance raises a static change-request event before storing the value, and a shared flag stops
 * nested assignments from raising it again. The global instance is also written and read as a data
 * member of each serialized drive, and reading it replaces the static template.
 */
using System;
using Clarion.Framework.Templates;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    [DataContract(Namespace = "CLARIONLibrary")]
    public class FairnessDrive : Drive
    {
        /// <summary>
        /// Only an instance created with isGlobal true takes part in the event machinery; every
        /// other instance just holds values.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class FairnessDriveParameters : Drive.DriveParameters
        {
            /// <summary>
            /// Subscribing the base-class handler here ties the global template to the static
            /// event; non-global instances skip this and never receive change requests.
            /// </summary>
            public FairnessDriveParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                if (IsGlobal)
                    g_FairnessDrive_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
            }

            /// <summary>
            /// The factory calls this with isGlobal left false, producing a drive-owned instance
            /// built from either the template or the caller's parameters.
            /// </summary>
            public FairnessDriveParameters(FairnessDriveParameters p, bool isGlobal = false) :
                base(p, isGlobal)
            {
                if (IsGlobal)
                    g_FairnessDrive_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
            }


            /// <summary>
            /// Data contract deserialization does not run the constructors above, so a loaded
            /// global instance attaches its handler here instead.
            /// </summary>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                if (IsGlobal)
                {
                    g_FairnessDrive_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
                }
            }

            /// <summary>
            /// Static, so all FairnessDriveParameters instances share this one event; it is
            /// separate from the events declared by other drive parameter classes.
            /// </summary>
            private static event EventHandler<ParameterChangeRequestedEventArgs> g_FairnessDrive_pEvent;

            /// <summary>
            /// For the global instance the setter raises the change event and only then stores the
            /// value, so handlers run while the getter still returns the old rate.
            /// DriveParameters.ParameterChange_EventInvoked is shared by every parameter class.
            /// While it is true, any nested assignment, for example one made from a handler, takes
            /// the else branch and only stores, so it raises no second event.
            /// </summary>
            public new double DEFICIT_CHANGE_RATE
            {
                get { return base.DEFICIT_CHANGE_RATE; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_FairnessDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("DEFICIT_CHANGE_RATE", value, TimedEventArgs.Timings.NOW)));
                        base.DEFICIT_CHANGE_RATE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DEFICIT_CHANGE_RATE = value;
                }
            }

            /// <summary>
            /// Same raise-then-store sequence as DEFICIT_CHANGE_RATE, reported under the name
            /// DRIVE_GAIN.
            /// </summary>
            public new double DRIVE_GAIN
            {
                get { return base.DRIVE_GAIN; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_FairnessDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("DRIVE_GAIN", value, TimedEventArgs.Timings.NOW)));
                        base.DRIVE_GAIN = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_GAIN = value;
                }
            }

            /// <summary>
            /// Follows the same guarded sequence; assignments to non-global copies store directly
            /// and never raise the event.
            /// </summary>
            public new double BASELINE
            {
                get { return base.BASELINE; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_FairnessDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("BASELINE", value, TimedEventArgs.Timings.NOW)));
                        base.BASELINE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.BASELINE = value;
                }
            }

            /// <summary>
            /// The enum value travels in the tuple like the numeric parameters. The factory assigns
            /// this property on non-global copies, which takes the plain branch.
            /// </summary>
            public new MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM
            {
                get { return base.DRIVE_SYSTEM; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_FairnessDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("DRIVE_SYSTEM", value, TimedEventArgs.Timings.NOW)));
                        base.DRIVE_SYSTEM = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_SYSTEM = value;
                }
            }
        }

        /// <summary>
        /// Protected, so outside code obtains drives through Factory, which checks the arguments
        /// and supplies a separate parameter instance.
        /// </summary>
        protected FairnessDrive(System.Guid agentID, FairnessDriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null) :
            base(agentID, pars, initialDeficit, deficitChangeMethod)
        {
        }

        public class FairnessDriveFactory : IDriveFactory<FairnessDrive>
        {
            /// <summary>
            /// Arguments may come in any order because each is recognised by its runtime type. For
            /// example, Generate(id, 0.5) sets agentID and an initial deficit of 0.5 and copies the
            /// global template. If that copy's DRIVE_SYSTEM is UNSPECIFIED, it becomes BOTH. A
            /// FairnessDriveParameters argument replaces the template as the copy source, and a
            /// DriveSystemSpecifications argument replaces BOTH as the fallback.
            /// </summary>
            public FairnessDrive Generate(params Object[] parameters)
            {
                System.Guid agentID = Guid.Empty;
                double initialDeficit = -1;
                DeficitChangeProcessor deficitChangeMethod = null;
                FairnessDriveParameters p = null;
                MotivationalSubsystem.DriveSystemSpecifications systemSpec = MotivationalSubsystem.DriveSystemSpecifications.BOTH;  //Default

                // Arguments of any other type are skipped, and a later argument of the same type
                // overwrites an earlier one. An integer deficit such as 1 is not a double, so it
                // is ignored and the deficit check below throws.
                foreach (dynamic obj in parameters)
                {
                    if (obj is double)
                    {
                        initialDeficit = obj;
                    }
                    else if (obj is DeficitChangeProcessor)
                    {
                        deficitChangeMethod = obj;
                    }
                    else if (obj is FairnessDriveParameters)
                    {
                        p = obj;
                    }
                    else if (obj is MotivationalSubsystem.DriveSystemSpecifications)
                    {
                        systemSpec = obj;
                    }
                    else if (obj is System.Guid)
                    {
                        agentID = obj;
                    }
                }

                // Guid.Empty stands for an agent that was not supplied, so a drive cannot be
                // attached to the empty GUID.
                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");
                // -1 marks a missing deficit, so passing exactly -1.0 is rejected as if no deficit
                // had been given.
                if (initialDeficit == -1)
                    throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");
                if (p == null)
                    p = new FairnessDriveParameters(FairnessDrive.g_p);
                else
                    p = new FairnessDriveParameters(p);
                // Only an UNSPECIFIED system is replaced, so a system already set in the copied
                // parameters takes precedence over the argument.
                if(p.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    p.DRIVE_SYSTEM = systemSpec;

                return new FairnessDrive(agentID, p, initialDeficit, deficitChangeMethod);
            }
        }

        /// <summary>
        /// Created with isGlobal true, so assignments to its properties raise the change event.
        /// </summary>
        private static FairnessDriveParameters g_p = new FairnessDriveParameters(true);

        private static readonly FairnessDriveFactory factory = new FairnessDriveFactory();
        public static FairnessDriveFactory Factory { get { return FairnessDrive.factory; } }

        public static FairnessDriveParameters GlobalParameters { get { return FairnessDrive.g_p; } }
        /// <summary>
        /// Each serialized drive carries the global template. Deserializing any FairnessDrive
        /// replaces g_p, which then becomes the template for drives generated afterwards and the
        /// object GlobalParameters returns.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private FairnessDriveParameters GlobalParametersSerialization { get { return FairnessDrive.g_p; } set { FairnessDrive.g_p = value; } }

        /// <summary>
        /// Casts the base parameters back to this type; the constructor only accepts
        /// FairnessDriveParameters, so the cast holds for drives built through it.
        /// </summary>
        public new FairnessDriveParameters Parameters { get { return (FairnessDriveParameters)base.Parameters; } }
    }
}
