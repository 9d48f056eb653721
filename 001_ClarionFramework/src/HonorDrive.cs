/*
 * Provides the honor drive: a parameter class, a factory and a static global parameter template.
 * Generate reads its arguments by runtime type, checks that an agent and an initial deficit were
 * given, and builds the drive from a fresh non-global parameter instance. That instance is copied
 * from the template or from a caller-supplied object. Assignments to the template's properties
 * first raise a static change-request event and then store the value, while a shared flag keeps
 * nested assignments quiet. The template is serialized with each drive and replaced when one is
 * read back.
 */
using System;
using Clarion.Framework.Templates;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    [DataContract(Namespace = "CLARIONLibrary")]
    public class HonorDrive : Drive
    {
        /// <summary>
        /// Non-global instances act as plain value holders; the global one also raises and handles
        /// change requests.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class HonorDriveParameters : Drive.DriveParameters
        {
            /// <summary>
            /// Only the global template hooks its handler onto the static event, so drive-owned
            /// copies are never notified.
            /// </summary>
            public HonorDriveParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                if (IsGlobal)
                    g_HonorDrive_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
            }

            /// <summary>
            /// Builds a new instance from p; the factory leaves isGlobal false so the result
            /// belongs to one drive.
            /// </summary>
            public HonorDriveParameters(HonorDriveParameters p, bool isGlobal = false) :
                base(p, isGlobal)
            {
                if (IsGlobal)
                    g_HonorDrive_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
            }


            /// <summary>
            /// Constructors are skipped during data contract deserialization, so a restored global
            /// template subscribes here.
            /// </summary>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                if (IsGlobal)
                {
                    g_HonorDrive_pEvent += new EventHandler<ParameterChangeRequestedEventArgs>(Global_OnParameterChanged);
                }
            }

            /// <summary>
            /// One event is shared by all HonorDriveParameters instances and is independent of the
            /// other drive parameter classes' events.
            /// </summary>
            private static event EventHandler<ParameterChangeRequestedEventArgs> g_HonorDrive_pEvent;

            /// <summary>
            /// On the global template the event is raised before the base value changes, so
            /// handlers still read the previous rate. The flag lives in DriveParameters and is
            /// shared by all parameter classes. Any assignment made while it is set, including one
            /// from a handler, skips the event and just stores.
            /// </summary>
            public new double DEFICIT_CHANGE_RATE
            {
                get { return base.DEFICIT_CHANGE_RATE; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_HonorDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("DEFICIT_CHANGE_RATE", value, TimedEventArgs.Timings.NOW)));
                        base.DEFICIT_CHANGE_RATE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DEFICIT_CHANGE_RATE = value;
                }
            }

            /// <summary>
            /// Same sequence as DEFICIT_CHANGE_RATE, reported as DRIVE_GAIN.
            /// </summary>
            public new double DRIVE_GAIN
            {
                get { return base.DRIVE_GAIN; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_HonorDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("DRIVE_GAIN", value, TimedEventArgs.Timings.NOW)));

                        base.DRIVE_GAIN = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_GAIN = value;
                }
            }

            /// <summary>
            /// Identical guarded pattern; on a non-global instance only the base value is written.
            /// </summary>
            public new double BASELINE
            {
                get { return base.BASELINE; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_HonorDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("BASELINE", value, TimedEventArgs.Timings.NOW)));

                        base.BASELINE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.BASELINE = value;
                }
            }

            /// <summary>
            /// Also reached by the factory, but on a non-global copy, so the else branch runs and
            /// no event is raised.
            /// </summary>
            public new MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM
            {
                get { return base.DRIVE_SYSTEM; }
                set
                {
                    if (IsGlobal && !DriveParameters.ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_HonorDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("DRIVE_SYSTEM", value, TimedEventArgs.Timings.NOW)));

                        base.DRIVE_SYSTEM = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_SYSTEM = value;
                }
            }
        }

        /// <summary>
        /// Protected, so drives come from Factory, which validates arguments and supplies their
        /// parameters.
        /// </summary>
        protected HonorDrive(System.Guid agentID, HonorDriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null) :
            base(agentID, pars, initialDeficit, deficitChangeMethod)
        {
        }

        /// <summary>
        /// Generate accepts its arguments in any order. For example, Generate(0.2, id) yields a
        /// drive for agent id with an initial deficit of 0.2, using a copy of the global template.
        /// If that copy's DRIVE_SYSTEM is UNSPECIFIED, it is set to AVOIDANCE.
        /// </summary>
        public class HonorDriveFactory : IDriveFactory<HonorDrive>
        {
            public HonorDrive Generate(params Object[] parameters)
            {
                System.Guid agentID = Guid.Empty;
                double initialDeficit = -1;
                DeficitChangeProcessor deficitChangeMethod = null;
                HonorDriveParameters p = null;
                // The fallback drive system here is AVOIDANCE, while FairnessDrive falls back to
                // BOTH.
                MotivationalSubsystem.DriveSystemSpecifications systemSpec = MotivationalSubsystem.DriveSystemSpecifications.AVOIDANCE;  //Default

                // Values of unrecognised types are dropped, and repeats overwrite earlier values;
                // a float or int deficit does not match double and leaves the -1 marker in place.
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
                    else if (obj is HonorDriveParameters)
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

                // An empty GUID is treated as no agent given.
                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");
                // Because -1 is the not-given marker, an explicit deficit of -1.0 cannot be used.
                if (initialDeficit == -1)
                    throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");
                // The drive always receives a new instance, so later edits to the caller's object
                // or to the template do not reach it through this reference.
                if (p == null)
                    p = new HonorDriveParameters(HonorDrive.g_p);
                else
                    p = new HonorDriveParameters(p);
                // A drive system already present in the copied parameters overrides any system
                // passed as an argument.
                if (p.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    p.DRIVE_SYSTEM = systemSpec;

                return new HonorDrive(agentID, p, initialDeficit, deficitChangeMethod);
            }
        }

        /// <summary>
        /// The global template, created with isGlobal true so its setters raise events.
        /// </summary>
        private static HonorDriveParameters g_p = new HonorDriveParameters(true);

        private static readonly HonorDriveFactory factory = new HonorDriveFactory();
        public static HonorDriveFactory Factory { get { return HonorDrive.factory; } }

        public static HonorDriveParameters GlobalParameters { get { return HonorDrive.g_p; } }
        /// <summary>
        /// Serialized with every drive; reading a drive back assigns the deserialized template to
        /// g_p for all HonorDrives generated afterwards.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private HonorDriveParameters GlobalParametersSerialization { get { return HonorDrive.g_p; } set { HonorDrive.g_p = value; } }

        /// <summary>
        /// The cast holds because the constructor only takes HonorDriveParameters.
        /// </summary>
        public new HonorDriveParameters Parameters { get { return (HonorDriveParameters)base.Parameters; } }
    }
}
