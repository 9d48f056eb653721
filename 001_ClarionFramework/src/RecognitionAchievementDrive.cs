/*
 * Defines a drive type that outside code creates through the nested factory. The factory sorts
 * untyped arguments by their runtime type, checks that an agent and an initial deficit were given,
 * and copies either the supplied parameters or the global ones into a fresh non-global set for the
 * new drive. One static parameter set is marked global. Its property setters raise a static
 * change-request event before storing the new value, and a flag stops the event from being raised
 * again while that change is in progress. The global set is serialized through a private member so
 * it is restored along with the drive.
 */
using System;
using System.Runtime.Serialization;
using Clarion.Framework.Templates;
using Clarion.Framework.Core;

namespace Clarion.Framework
{
    #region RecognitionAchievementDrive Definition

		///<summary>
		///RA Drive System
		///</summary>
		///<remarks>
		///An implementation of an RA Drive 
		/// from MotivationalSubsystem. RA refers to "Recognition 
		/// Achievement".
		/// </remarks>
		[DataContract(Namespace = "CLARIONLibrary")]
		public class RecognitionAchievementDrive : Drive
		{
		    private static readonly RecognitionAchievementDriveFactory factory = new RecognitionAchievementDriveFactory();
		    /// <summary>
		    /// Created with isGlobal true, so constructing it subscribes its handler to the static
		    /// event. It is not readonly because the serialization property below can replace it.
		    /// </summary>
		    private static RecognitionAchievementDriveParameters g_p = new RecognitionAchievementDriveParameters(true);
		    public static RecognitionAchievementDriveFactory Factory { get { return factory; } }
		    public static RecognitionAchievementDriveParameters GlobalParameters { get { return g_p; } }

		    [DataContract(Namespace = "CLARIONLibrary")]
		    public class RecognitionAchievementDriveParameters : DriveParameters
		    {
		        /// <summary>
		        /// Static event shared by all instances. Each global construction or
		        /// deserialization adds one more subscription of Global_OnParameterChanged.
		        /// </summary>
		        private static event EventHandler<ParameterChangeRequestedEventArgs> g_RecognitionAchievementDrive_pEvent;
		        public RecognitionAchievementDriveParameters(bool isGlobal = false) : base(isGlobal)
		        {
		            if (IsGlobal)
		                g_RecognitionAchievementDrive_pEvent += Global_OnParameterChanged;
		        }

		        /// <summary>
		        /// Copies p through the base class. The factory calls this with isGlobal false, so
		        /// those copies never subscribe to the event.
		        /// </summary>
		        public RecognitionAchievementDriveParameters(RecognitionAchievementDriveParameters p, bool isGlobal = false) : base(p, isGlobal)
		        {
		            if (IsGlobal)
		                g_RecognitionAchievementDrive_pEvent += Global_OnParameterChanged;
		        }

		        /// <summary>
		        /// DataContract deserialization skips constructors, so a global instance repeats
		        /// its subscription here.
		        /// </summary>
		        [OnDeserialized]
		        void CompleteDeserialization(StreamingContext sc)
		        {
		            if (IsGlobal)
		            {
                        g_RecognitionAchievementDrive_pEvent += Global_OnParameterChanged;
		            }
		        }

		        public new double DEFICIT_CHANGE_RATE
		        {
		            get { return base.DEFICIT_CHANGE_RATE; }
		            set
		            {
		                // The flag blocks re-entry: if a handler sets this property again on the
		                // global instance, the inner call takes the else branch and stores the
		                // value directly. The event fires before the base value is updated, so
		                // handlers still read the old value.
		                if (IsGlobal && !ParameterChange_EventInvoked)
		                {
		                    ParameterChange_EventInvoked = true;
                            g_RecognitionAchievementDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new []{new ParameterTuple("DEFICIT_CHANGE_RATE",value,TimedEventArgs.Timings.NOW,-1)}));
		                    base.DEFICIT_CHANGE_RATE = value;
		                    ParameterChange_EventInvoked = false;
		                }
		                else
		                    base.DEFICIT_CHANGE_RATE = value;
		            }
		        }

		        public new double DRIVE_GAIN
		        {
		            get { return base.DRIVE_GAIN; }
		            set
		            {
		                // Same raise-then-store pattern as DEFICIT_CHANGE_RATE, with DRIVE_GAIN as
		                // the tuple name.
		                if (IsGlobal && !ParameterChange_EventInvoked)
		                {
		                    ParameterChange_EventInvoked = true;
                            g_RecognitionAchievementDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new[] { new ParameterTuple("DRIVE_GAIN", value, TimedEventArgs.Timings.NOW, -1) }));
		                    base.DRIVE_GAIN = value;
		                    ParameterChange_EventInvoked = false;
		                }
		                else
		                    base.DRIVE_GAIN = value;
		            }
		        }

		        public new double BASELINE
		        {
		            get { return base.BASELINE; }
		            set
		            {
		                // Same raise-then-store pattern, with BASELINE as the tuple name.
		                if (IsGlobal && !ParameterChange_EventInvoked)
		                {
		                    ParameterChange_EventInvoked = true;
                            g_RecognitionAchievementDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new[] { new ParameterTuple("BASELINE", value, TimedEventArgs.Timings.NOW, -1) }));
		                    base.BASELINE = value;
		                    ParameterChange_EventInvoked = false;
		                }
		                else
		                    base.BASELINE = value;
		            }
		        }

		        public new MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM
		        {
		            get { return base.DRIVE_SYSTEM; }
		            set
		            {
		                // Same pattern; the factory's assignment to this property never reaches
		                // here because its copies are non-global.
		                if (IsGlobal && !ParameterChange_EventInvoked)
		                {
		                    ParameterChange_EventInvoked = true;
                            g_RecognitionAchievementDrive_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new[] { new ParameterTuple("DRIVE_SYSTEM", value, TimedEventArgs.Timings.NOW, -1) }));
		                    base.DRIVE_SYSTEM = value;
		                    ParameterChange_EventInvoked = false;
		                }
		                else
		                    base.DRIVE_SYSTEM = value;
		            }
		        }
		    }

		    /// <summary>
		    /// Exposes the static global set as a data member. Deserializing a drive replaces g_p
		    /// for every drive of this type.
		    /// </summary>
		    [DataMember(Name = "GlobalParametersInstance")]
		    private RecognitionAchievementDriveParameters GlobalParametersSerialization
		    {
		        get { return g_p; }
		        set { g_p = value; }
		    }

			public new RecognitionAchievementDriveParameters Parameters
			{
				// The cast holds for drives made by the factory, which always passes this
				// parameter type.
				get { return (RecognitionAchievementDriveParameters)base.Parameters; }
			}

			protected RecognitionAchievementDrive(Guid agentID, RecognitionAchievementDriveParameters pars,
				double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null) :
				base(agentID, pars, initialDeficit, deficitChangeMethod)
			{
            }

            public class RecognitionAchievementDriveFactory : IDriveFactory<RecognitionAchievementDrive>
            {
                /// <summary>
                /// Example: Generate(agentId, 0.5) gives initialDeficit 0.5, parameters copied from
                /// GlobalParameters, and DRIVE_SYSTEM set to APPROACH if the copied value was
                /// UNSPECIFIED.
                /// </summary>
                public RecognitionAchievementDrive Generate(params object[] parameters)
                {
                    Guid agentID = Guid.Empty;
                    double initialDeficit = -1;
                    DeficitChangeProcessor deficitChangeMethod = null;
                    RecognitionAchievementDriveParameters pars = null;
                    MotivationalSubsystem.DriveSystemSpecifications driveSpecification = MotivationalSubsystem.DriveSystemSpecifications.APPROACH;
                    // Later arguments of a matched type overwrite earlier ones, and values of
                    // unmatched types are ignored.
                    foreach (dynamic parameter in parameters)
                    {
                        // Only a boxed double matches. An int such as 1 is skipped, which leaves
                        // the deficit at -1 and triggers the exception below.
                        if (parameter is double)
                            initialDeficit = parameter;
                        else if (parameter is DeficitChangeProcessor)
                            deficitChangeMethod = parameter;
                        else if (parameter is RecognitionAchievementDriveParameters)
                            pars = parameter;
                        else if (parameter is MotivationalSubsystem.DriveSystemSpecifications)
                            driveSpecification = parameter;
                        else if (parameter is Guid)
                            agentID = parameter;
                    }
                    if (agentID == Guid.Empty)
                        throw new ArgumentException(
                            "You must specify the agent to which this drive is being attached in order to generate the drive");
                    // -1 marks a missing deficit, so an explicit -1.0 is rejected too.
                    if (initialDeficit == -1)
                        throw new ArgumentException(
                            "To initialize a drive, you must specify an initial deficit.");
                    // The set is always copied as non-global, so the drive owns its own set and
                    // changes to it neither touch the global set nor raise the event.
                    if (pars == null)
                        pars = new RecognitionAchievementDriveParameters(GlobalParameters, false);
                    else pars = new RecognitionAchievementDriveParameters(pars, false);
                    // A specification passed as an argument only applies when the copied
                    // parameters leave DRIVE_SYSTEM unspecified.
                    if (pars.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                        pars.DRIVE_SYSTEM = driveSpecification;
                    return new RecognitionAchievementDrive(agentID, pars, initialDeficit, deficitChangeMethod);
                }
            }

        #endregion
    }
}
