using System;
using System.Runtime.Serialization;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// The food drive: a low-level primary drive to approach food, as strong as the agent's
    /// deficit of food and the food stimulus.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class FoodDrive : Drive
    {
        private static readonly FoodDriveFactory factory = new FoodDriveFactory();
        private static DriveParameters g_p = new DriveParameters(true);

        protected FoodDrive(Guid agentID, DriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null)
            : base(agentID, pars, initialDeficit, deficitChangeMethod)
        {
        }

        public static FoodDriveFactory Factory { get { return factory; } }

        /// <summary>
        /// Generates a food drive from its arguments, matched by type: the agent's world ID and the
        /// initial deficit (a double), which must be given, a DeficitChangeProcessor,
        /// DriveParameters (copied; the global ones without them) and the drive system (APPROACH
        /// unless the parameters or the arguments name one).
        /// </summary>
        public class FoodDriveFactory : IDriveFactory<FoodDrive>
        {
            public FoodDrive Generate(params object[] parameters)
            {
                Guid agentID = Guid.Empty;
                double? initialDeficit = null;
                DeficitChangeProcessor deficitChangeMethod = null;
                DriveParameters pars = null;
                MotivationalSubsystem.DriveSystemSpecifications driveSystem = MotivationalSubsystem.DriveSystemSpecifications.APPROACH;
                foreach (object o in parameters)
                {
                    if (o is double) initialDeficit = (double)o;
                    else if (o is DeficitChangeProcessor) deficitChangeMethod = (DeficitChangeProcessor)o;
                    else if (o is DriveParameters) pars = (DriveParameters)o;
                    else if (o is MotivationalSubsystem.DriveSystemSpecifications) driveSystem = (MotivationalSubsystem.DriveSystemSpecifications)o;
                    else if (o is Guid) agentID = (Guid)o;
                }
                if (agentID == Guid.Empty)
                    throw new ArgumentException("You must specify the agent to which this drive is being attached in order to generate the drive");
                if (initialDeficit == null)
                    throw new ArgumentException("To initialize a drive, you must specify an initial deficit.");
                pars = new DriveParameters(pars ?? g_p);
                if (pars.DRIVE_SYSTEM == MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED)
                    pars.DRIVE_SYSTEM = driveSystem;
                return new FoodDrive(agentID, pars, initialDeficit.Value, deficitChangeMethod);
            }
        }
    }
}
