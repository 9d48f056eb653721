using System;
using System.Runtime.Serialization;
using Clarion.Framework.Core;

namespace Clarion.Framework.Templates
{
    /// <summary>
    /// Gives the drive's new deficit for the current input.
    /// </summary>
    public delegate double DeficitChangeProcessor(ActivationCollection currentInput, Drive target);

    public interface IDriveFactory<out T>
    {
        T Generate(params object[] parameters);
    }

    /// <summary>
    /// Base of the drives of the motivational subsystem. A drive has a deficit, changed with each
    /// perception, and a strength, which its component (e.g. a drive equation) computes from the
    /// deficit and the input.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class Drive : ClarionComponent
    {
        /// <summary>
        /// Meta information an input can hold for each drive type.
        /// </summary>
        public enum MetaInfoReservations { HalfSaturation }

        [DataContract(Namespace = "CLARIONLibrary")]
        public class DriveParameters : ClarionComponentParameters
        {
            public DriveParameters(bool isGlobal = false) : base(isGlobal)
            {
                DEFICIT_CHANGE_RATE = 1;
                DRIVE_GAIN = 1;
                BASELINE = 0;
                DRIVE_SYSTEM = MotivationalSubsystem.DriveSystemSpecifications.UNSPECIFIED;
            }

            public DriveParameters(DriveParameters p, bool isGlobal = false) : base(p, isGlobal)
            {
                DEFICIT_CHANGE_RATE = p.DEFICIT_CHANGE_RATE;
                DRIVE_GAIN = p.DRIVE_GAIN;
                BASELINE = p.BASELINE;
                DRIVE_SYSTEM = p.DRIVE_SYSTEM;
            }

            /// <summary>The factor the deficit is multiplied by with each perception.</summary>
            [DataMember] public double DEFICIT_CHANGE_RATE { get; set; }
            [DataMember] public double DRIVE_GAIN { get; set; }
            [DataMember] public double BASELINE { get; set; }
            [DataMember] public MotivationalSubsystem.DriveSystemSpecifications DRIVE_SYSTEM { get; set; }
        }

        [DataMember(Name = "AgentID")]
        private readonly Guid aID;
        [DataMember(Name = "Deficit")]
        private double deficit;
        [DataMember(Name = "Strength")]
        private double strength;
        [DataMember(Name = "DeficitChangeDelegate")]
        private readonly DeficitChangeProcessor deficitChange;
        [DataMember(Name = "Component")]
        private ImplicitComponent component;
        private readonly object dLock = new object();

        protected Drive(Guid agentID, DriveParameters pars, double initialDeficit, DeficitChangeProcessor deficitChangeMethod = null)
            : base(pars)
        {
            aID = agentID;
            deficit = initialDeficit;
            deficitChange = deficitChangeMethod;
        }

        public new DriveParameters Parameters { get { return (DriveParameters)base.Parameters; } }

        public double Deficit { get { lock (dLock) return deficit; } }

        public double Strength { get { lock (dLock) return strength; } }

        /// <summary>
        /// The pair whose activation, in the inputs of meta-cognitive decision networks, is this
        /// drive's strength.
        /// </summary>
        public IWorldObject GetDriveStrength()
        {
            return World.NewDimensionValuePair("DriveStrength", GetType().Name);
        }

        /// <summary>
        /// The stimulus of this drive type in the input: its HalfSaturation meta information, or 1
        /// when the input holds none.
        /// </summary>
        public double GetStimulus(ActivationCollection si)
        {
            IWorldObject m = GetStimulusPair();
            return si.Contains(m.WorldID) ? si[m] : 1;
        }

        /// <summary>
        /// The pair that holds this drive type's HalfSaturation meta information in an input.
        /// </summary>
        internal IWorldObject GetStimulusPair()
        {
            return World.NewDimensionValuePair(GetType(), MetaInfoReservations.HalfSaturation);
        }

        /// <summary>
        /// BASELINE + DRIVE_GAIN * deficit * stimulus.
        /// </summary>
        internal double StrengthFor(double stimulus)
        {
            return Parameters.BASELINE + Parameters.DRIVE_GAIN * Deficit * stimulus;
        }

        /// <summary>
        /// Gives the drive the component that computes its strength, and commits it.
        /// </summary>
        public void Commit(ImplicitComponent driveComponent)
        {
            component = driveComponent;
            driveComponent.Commit();
        }

        /// <summary>
        /// Changes the deficit (by the deficit change processor, or by DEFICIT_CHANGE_RATE) and
        /// computes the strength: by the component, as its output for the drive's strength pair
        /// from the input with the stimulus in it, or as BASELINE + DRIVE_GAIN * deficit * stimulus.
        /// </summary>
        internal double Update(SensoryInformation si)
        {
            lock (dLock)
            {
                deficit = (deficitChange != null) ? deficitChange(si, this) : deficit * Parameters.DEFICIT_CHANGE_RATE;
                if (component != null)
                {
                    ActivationCollection input = new ActivationCollection();
                    input.AddRange(si);
                    input[GetStimulusPair()] = GetStimulus(si);
                    component.Input = input;
                    component.PropagateActivation();
                    strength = component.Output[GetDriveStrength()];
                }
                else
                    strength = StrengthFor(GetStimulus(si));
                return strength;
            }
        }
    }
}
