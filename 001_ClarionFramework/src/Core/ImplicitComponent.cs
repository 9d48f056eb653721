using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;

namespace Clarion.Framework.Core
{
    /// <summary>
    /// A component of the bottom levels (a network or an equation) that maps the activations of
    /// its input layer to those of its output layer.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public abstract class ImplicitComponent : ClarionComponent
    {
        [DataContract(Namespace = "CLARIONLibrary")]
        public class ImplicitComponentParameters : ClarionComponentParameters
        {
            public ImplicitComponentParameters(bool isGlobal = false) : base(isGlobal)
            {
                ELIGIBILITY = true;
            }

            public ImplicitComponentParameters(ImplicitComponentParameters p, bool isGlobal = false) : base(p, isGlobal)
            {
                ELIGIBILITY = p.ELIGIBILITY;
            }

            /// <summary>
            /// Whether the component can take part at all; when false it is never eligible.
            /// </summary>
            [DataMember]
            public bool ELIGIBILITY { get; set; }
        }

        [DataMember(Name = "Input")]
        private readonly ActivationCollection input = new ActivationCollection();
        [DataMember(Name = "Output")]
        private readonly ActivationCollection output = new ActivationCollection();
        [DataMember(Name = "Initialized")]
        private bool initialized;
        private ReaderWriterLockSlim _clocker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        protected ImplicitComponent(ImplicitComponentParameters pars, EligibilityChecker elChecker = null)
            : base(pars, elChecker) { }

        public new ImplicitComponentParameters Parameters { get { return (ImplicitComponentParameters)base.Parameters; } }

        /// <summary>
        /// The input layer. Setting it takes from the given collection the activation of each
        /// input node (0 for a node it lacks); the nodes stay as they are.
        /// </summary>
        public ActivationCollection Input
        {
            get { return input; }
            set { CopyInto(input, value); }
        }

        /// <summary>
        /// The output layer, set the same way as the input layer.
        /// </summary>
        public ActivationCollection Output
        {
            get { return output; }
            set { CopyInto(output, value); }
        }

        private static void CopyInto(ActivationCollection layer, ActivationCollection values)
        {
            foreach (Guid id in layer.UnboxedCollection.Keys.ToList())
                layer.UnboxedCollection[id] = values[id];
        }

        protected ReaderWriterLockSlim CommitLock { get { return _clocker; } }

        /// <summary>
        /// True until the component's first commit, when its initial state is made.
        /// </summary>
        protected bool InitializeOnCommit { get { return !initialized; } }

        public override void Commit()
        {
            initialized = true;
            base.Commit();
        }

        public override bool IsEligible(ActivationCollection si)
        {
            return Parameters.ELIGIBILITY && base.IsEligible(si);
        }

        /// <summary>
        /// Computes the output layer from the input layer.
        /// </summary>
        public abstract void PropagateActivation();

        [OnDeserialized]
        private void CompleteDeserialization(StreamingContext sc)
        {
            _clocker = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }
    }
}
