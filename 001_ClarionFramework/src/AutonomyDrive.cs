using System;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Templates;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    [DataContract(Namespace = "CLARIONLibrary")]
    public class AutonomyDrive : Drive
    {
        /// This is a class that fulfills the minimal methods for implementing a new drive
        protected AutonomyDrive(Guid agentID, AutonomyDriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null)
            : base(agentID, pars, initialDeficit, deficitChangeMethod) //store construction information in parent classes
        {
        }

        static readonly AutonomyDriveFactory factory = new AutonomyDriveFactory();
        /// <summary>
        /// gets the factory for this drive, which will create instances of this drive based on generic input 
        /// </summary>
        public static AutonomyDriveFactory Factory
        {
            get
            {
                return factory;
            }
        }

        static AutonomyDriveParameters g_p = new AutonomyDriveParameters(true);
        /// <summary>
        /// gets the global parameters for all instances created of this drive.
        /// </summary>
        public static AutonomyDriveParameters GlobalParameters
        {
            get
            {
                return g_p;
            }
        }

        #region Sample Drive
        /// <summary>
        /// The parameters class supports both global (singleton) and individually-scoped parameters, in one class, with some magic inside
        /// the class to support both of those modes with the same interface (thanks C#!)
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class AutonomyDriveParameters : DriveParameters
        {
            static event EventHandler<ParameterChangeRequestedEventArgs> g_AutonomyDrive_pEvent;

            public AutonomyDriveParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                // Individual copies stay unsubscribed, so changes to the global set do not
                // propagate to them through this event.
                if (IsGlobal)
                    g_AutonomyDrive_pEvent += Global_OnParameterChanged; // this registers this object to fulfill changes to this parameter event
            }


            /// <summary>
            /// Very, very important (do not remove unless you really know what you are doing.)
            /// </summary>
            /// <param name="p"></param>
            /// <param name="isGlobal"></param>
            public AutonomyDriveParameters(AutonomyDriveParameters p, bool isGlobal = false)
                : base(p, isGlobal)
            {
                if (IsGlobal)
                    g_AutonomyDrive_pEvent += Global_OnParameterChanged;
            }

            /// <summary>
            /// This is necessary for doing CL project files: a two-stage deserialization scheme for the parameters.
            /// This should complete the deserialization, while the parent class does its part first.
            /// </summary>
            /// <param name="sc"></param>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                // Deserialization skips constructors, so a restored global set must subscribe to
                // the static event here or it stops receiving shared changes.
                if (IsGlobal)
                {
                    g_AutonomyDrive_pEvent += Global_OnParameterChanged;
                }
            }

            /// <summary>
            /// The rest of the class is getters and setters for the individual parameters defined in DriveParameters; each pair of
            /// property gettings/setters must be individually defined to allow individually setting parameters in the event handler:
            /// </summary>
            public new double DEFICIT_CHANGE_RATE  //getters and setters for this parameter specific to this drive from parent class
            {
                get
                {
                    return (base.DEFICIT_CHANGE_RATE);
                }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        // The flag guards against re-entry when a global listener writes back into
                        // this property; the global set stores the value only after every listener
                        // has run.
                        g_AutonomyDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DEFICIT_CHANGE_RATE", value, TimedEventArgs.Timings.NOW)));
                        base.DEFICIT_CHANGE_RATE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DEFICIT_CHANGE_RATE = value;
                }
            }
            //getters and setters for this parameter specific to this drive from parent class
            public new double DRIVE_GAIN
            {
                get
                {
                    return base.DRIVE_GAIN;
                }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AutonomyDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DRIVE_GAIN", value, TimedEventArgs.Timings.NOW)));
                        base.DRIVE_GAIN = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_GAIN = value;
                }
            }
            //getters and setters for this parameter specific to this drive from parent class
            public new double BASELINE
            {
                get
                {
                    return base.BASELINE;
                }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AutonomyDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("BASELINE", value, TimedEventArgs.Timings.NOW)));
                        base.BASELINE = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.BASELINE = value;
                }
            }
            //getters and setters for this parameter specific to this drive from parent class
            public new MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM
            {
                get
                {
                    return base.DRIVE_SYSTEM;
                }
                set
                {
                    if (IsGlobal && !ParameterChange_EventInvoked)
                    {
                        ParameterChange_EventInvoked = true;
                        g_AutonomyDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DRIVE_SYSTEM", value, TimedEventArgs.Timings.NOW)));
                        base.DRIVE_SYSTEM = value;
                        ParameterChange_EventInvoked = false;
                    }
                    else
                        base.DRIVE_SYSTEM = value;
                }
            }

        }
        #endregion







        /// <summary>
        /// Safe to cast because the constructor takes only AutonomyDriveParameters.
        /// </summary>
        public new AutonomyDriveParameters Parameters
        {
            get
            {
                return (AutonomyDriveParameters)base.Parameters;
            }
        }

        /// <summary>
        /// The static global set is written with each drive and overwritten on each restore, so the
        /// last AutonomyDrive deserialized supplies the global parameters.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private AutonomyDriveParameters GlobalParametersSerialization //magic for serialization: need to serialize the global parameters statically (just once) and not many times in individual parameter classes.
        {
            get
            {
                return g_p;
            }
            set
            {
                g_p = value;
            }
        }

        public class AutonomyDriveFactory : IDriveFactory<AutonomyDrive>
        {
            /// <summary>
            /// This method receives a generic set of objects, and dynamically filters through them to figure out what it needs to build an object instance.
            /// You may or may not need to do further input checking or parameter filling here to create instances.
            /// </summary>
            /// <param name="parameters"></param>
            /// <returns></returns>
            public AutonomyDrive Generate(params object[] parameters)
            {

                // Same sentinel defaults as the dominance and power factory, except that the drive
                // system defaults to BOTH.
                Guid agentID = Guid.Empty;
                double initialDeficit = -1;
                DeficitChangeProcessor deficitChangeMethod = null;
                AutonomyDriveParameters pars = null;
                MotivationalSubsystem.DriveSystemSpecifications driveSystem = MotivationalSubsystem.DriveSystemSpecifications.BOTH;//just a default... 
                foreach (dynamic o in parameters)
                {
                    // The last argument of each matched type wins; unmatched types are ignored
                    // without error.
                    if (o is double) initialDeficit = (double)o;
                    else if (o is DeficitChangeProcessor) deficitChangeMethod = (DeficitChangeProcessor)o;
                    else if (o is AutonomyDriveParameters) pars = (AutonomyDriveParameters)o;
                    else if (o is MotivationalSubsystem.DriveSystemSpecifications) driveSystem = (MotivationalSubsystem.DriveSystemSpecifications)o;
                    else if (o is Guid) agentID = (Guid)o;
                }

                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");
                // A requested initial deficit of exactly -1 cannot be told apart from a missing
                // one and is rejected.
                if (initialDeficit == -1)
                    throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");

                // The drive always owns a private non-global copy, built from the global set when
                // none is supplied.
                if (pars == null)
                    pars = new AutonomyDriveParameters(g_p, false);
                else
                    pars = new AutonomyDriveParameters(pars, false);

                // The factory's drive system, default BOTH, fills in only an UNSPECIFIED value and
                // never overrides one already set.
                if (pars.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    pars.DRIVE_SYSTEM = driveSystem;

                return new AutonomyDrive(agentID, pars, initialDeficit, deficitChangeMethod);
            }
        }

       
    }
}
