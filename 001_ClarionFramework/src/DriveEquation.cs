using System;
using System.Runtime.Serialization;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// The component that computes a drive's strength: its input is the drive's stimulus, its
    /// output the drive's strength pair, at BASELINE + DRIVE_GAIN * deficit * stimulus with the
    /// drive's parameters and deficit.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class DriveEquation : ImplicitComponent
    {
        private static readonly DriveEquationFactory factory = new DriveEquationFactory();
        private static ImplicitComponentParameters g_p = new ImplicitComponentParameters(true);

        [DataMember(Name = "Drive")]
        private readonly Drive drive;

        private DriveEquation(ImplicitComponentParameters pars, Drive drive)
            : base(pars)
        {
            this.drive = drive;
            Input.Add(drive.GetStimulusPair(), 0);
            Output.Add(drive.GetDriveStrength(), 0);
        }

        public static IimplicitComponentFactory<DriveEquation> Factory { get { return factory; } }

        public override void PropagateActivation()
        {
            Output[drive.GetDriveStrength()] = drive.StrengthFor(drive.GetStimulus(Input));
        }

        /// <summary>
        /// Generates a drive equation from its arguments, matched by type: the drive (which must
        /// be given) and ImplicitComponentParameters.
        /// </summary>
        private class DriveEquationFactory : IimplicitComponentFactory<DriveEquation>
        {
            public DriveEquation Generate(params object[] parameters)
            {
                Drive drive = null;
                ImplicitComponentParameters pars = null;
                foreach (object o in parameters)
                {
                    if (o is Drive) drive = (Drive)o;
                    else if (o is ImplicitComponentParameters) pars = (ImplicitComponentParameters)o;
                }
                if (drive == null)
                    throw new ArgumentException("The drive whose strength the equation computes MUST be specified as a parameter for the equation to be generated.");
                return new DriveEquation(new ImplicitComponentParameters(pars ?? g_p), drive);
            }
        }
    }
}
