using System;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Templates;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    [DataContract(Namespace = "CLARIONLibrary")]
    public class DominancePowerDrive : Drive
    {
        /// This is a class that fulfills the minimal methods for implementing a new drive
        protected DominancePowerDrive(Guid agentID, DominancePowerDriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null)
            : base(agentID, pars, initialDeficit, deficitChangeMethod) //store construction information in parent classes
        {
        }

        static readonly DominancePowerDriveFactory factory = new DominancePowerDriveFactory();
        /// <summary>
        /// gets the factory for this drive, which will create instances of this drive based on generic input 
        /// </summary>
        public static DominancePowerDriveFactory Factory
        {
            get
            {
                return factory;
            }
        }

        /// <summary>
        /// Created as global, so it subscribes to the static event when the class is first
        /// initialised.
        /// </summary>
        static DominancePowerDriveParameters g_p = new DominancePowerDriveParameters(true);
        /// <summary>
        /// gets the global parameters for all instances created of this drive.
        /// </summary>
        public static DominancePowerDriveParameters GlobalParameters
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
        public class DominancePowerDriveParameters : DriveParameters
        {
            /// <summary>
            /// Shared by all instances of this parameters class, so any global object raising it
            /// notifies every global subscriber, itself included.
            /// </summary>
            static event EventHandler<ParameterChangeRequestedEventArgs> g_DominancePowerDrive_pEvent;

            public DominancePowerDriveParameters(bool isGlobal = false)
                : base(isGlobal)
            {
                // Only global parameters listen to the static event; individual copies never
                // subscribe, so a change to the global set does not reach them through this event.
                if (IsGlobal)
                    g_DominancePowerDrive_pEvent += Global_OnParameterChanged; // this registers this object to fulfill changes to this parameter event
            }

            /// <summary>
            /// Very important: This constructor gives you a maintained separation between static and individual parameters:
            /// if you pass in a set of parameters it will make a copy of those parameters that you can then manipulate as a separate object.
            /// Very, very important (do not remove unless you really know what you are doing.)
            /// </summary>
            /// <param name="p"></param>
            /// <param name="isGlobal"></param>
            public DominancePowerDriveParameters(DominancePowerDriveParameters p, bool isGlobal = false)
                : base(p, isGlobal)
            {
                if (IsGlobal)
                    g_DominancePowerDrive_pEvent += Global_OnParameterChanged;
            }

            /// <summary>
            /// This is necessary for doing CL project files: a two-stage deserialization scheme for the parameters.
            /// This should complete the deserialization, while the parent class does its part first.
            /// </summary>
            /// <param name="sc"></param>
            [OnDeserialized]
            private void CompleteDeserialization(StreamingContext sc)
            {
                // The global object must subscribe again after deserialization, because
                // constructors do not run then and the static event does not carry its handlers
                // through serialization.
                if (IsGlobal)
                {
                    g_DominancePowerDrive_pEvent += Global_OnParameterChanged;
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
                        // The flag is set before raising the event so a global listener that
                        // writes this property back does not re-raise it; it is cleared only after
                        // the base value is stored, so an exception from a listener leaves it set.
                        g_DominancePowerDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
                            new ParameterTuple("DEFICIT_CHANGE_RATE", value, TimedEventArgs.Timings.NOW)));
                        // The global object stores its own value after notifying listeners, so
                        // listeners see the change before the shared set reflects it.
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
                        g_DominancePowerDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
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
                        g_DominancePowerDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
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
                        g_DominancePowerDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null,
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
        /// The cast holds because the constructor only accepts DominancePowerDriveParameters.
        /// </summary>
        public new DominancePowerDriveParameters Parameters
        {
            get
            {
                return (DominancePowerDriveParameters)base.Parameters;
            }
        }

        /// <summary>
        /// Every drive instance serializes the same static global set; on deserialization the
        /// setter replaces the static field, so the last drive restored decides the global
        /// parameters for all drives of this type.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private DominancePowerDriveParameters GlobalParametersSerialization //magic for serialization: need to serialize the global parameters statically (just once) and not many times in individual parameter classes.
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

        public class DominancePowerDriveFactory : IDriveFactory<DominancePowerDrive>
        {
            /// <summary>
            /// This method receives a generic set of objects, and dynamically filters through them to figure out what it needs to build an object instance.
            /// You may or may not need to do further input checking or parameter filling here to create instances.
            /// </summary>
            /// <param name="parameters"></param>
            /// <returns></returns>
            public DominancePowerDrive Generate(params object[] parameters)
            {

                Guid agentID = Guid.Empty;
                double initialDeficit = -1;
                DeficitChangeProcessor deficitChangeMethod = null;
                DominancePowerDriveParameters pars = null;
                MotivationalSubsystem.DriveSystemSpecifications driveSystem = MotivationalSubsystem.DriveSystemSpecifications.APPROACH; //just a default...
                foreach (dynamic o in parameters)
                {
                    // Only the last argument of each recognised type counts; arguments of any
                    // other type are silently ignored.
                    if (o is double) initialDeficit = (double)o;
                    else if (o is DeficitChangeProcessor) deficitChangeMethod = (DeficitChangeProcessor)o;
                    else if (o is DominancePowerDriveParameters) pars = (DominancePowerDriveParameters)o;
                    else if (o is MotivationalSubsystem.DriveSystemSpecifications) driveSystem = (MotivationalSubsystem.DriveSystemSpecifications)o;
                    else if (o is Guid) agentID = (Guid)o;
                }

                // Guid.Empty marks "no agent given", so an empty Guid passed on purpose is
                // rejected as well.
                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");
                // Minus one marks "no deficit given", so a caller cannot pass exactly -1 as a real
                // initial deficit.
                if (initialDeficit == -1)
                    throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");


                // Every drive gets its own non-global copy, so later edits to the caller's
                // parameters or to the global set do not reach this instance through shared state.
                if (pars == null)
                    pars = new DominancePowerDriveParameters(g_p, false);
                else
                    pars = new DominancePowerDriveParameters(pars, false);

                // A DRIVE_SYSTEM already set in the supplied or global parameters takes priority;
                // the driveSystem argument or the APPROACH default applies only when it is
                // UNSPECIFIED.
                if (pars.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    pars.DRIVE_SYSTEM = driveSystem;

                return new DominancePowerDrive(agentID, pars, initialDeficit, deficitChangeMethod);
            }
        }

       
    }
}
