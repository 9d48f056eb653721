using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;

namespace Clarion.Framework
{
    /// <summary>
    /// A feed-forward network of sigmoid units from its input dimension-value pairs to its output
    /// actions. It learns by backpropagation toward a Q-learning target: for the chosen output,
    /// the feedback plus DISCOUNT times the largest output on the new input, when there is one.
    /// A choice whose feedback reaches POSITIVE_MATCH_THRESHOLD is one a rule can be extracted from.
    /// </summary>
    [DataContract(Namespace = "CLARIONLibrary")]
    public class SimplifiedQBPNetwork : NeuralNetwork, IReinforcementTrainable, IHandlesNewInput, IExtractsRules
    {
        private static readonly SimplifiedQBPNetworkFactory factory = new SimplifiedQBPNetworkFactory();

        protected SimplifiedQBPNetwork(SimplifiedQBPNetworkParameters pars, EligibilityChecker elChecker = null)
            : base(pars, elChecker) { }

        public static SimplifiedQBPNetworkFactory Factory { get { return factory; } }

        public new SimplifiedQBPNetworkParameters Parameters { get { return (SimplifiedQBPNetworkParameters)base.Parameters; } }

        public Guid ChosenOutput { get; set; }

        public double Feedback { get; set; }

        public SensoryInformation NewInput { get; set; }

        private static double Sigmoid(double x)
        {
            return 1 / (1 + Math.Exp(-x));
        }

        protected override void ComputeHiddenActivation()
        {
            for (int j = 0; j < Hidden.Count; j++)
                Hidden[j] = Sigmoid(Input.UnboxedCollection.Sum(i => i.Value * InputToHiddenWeights[i.Key][j]) - HiddenThresholds[j]);
        }

        protected override void ComputeOutputActivation()
        {
            foreach (Guid o in Output.UnboxedCollection.Keys.ToList())
                Output.UnboxedCollection[o] = Sigmoid(Enumerable.Range(0, Hidden.Count).Sum(j => Hidden[j] * HiddenToOutputWeights[j][o]) - OutputThresholds[o]);
        }

        /// <summary>
        /// Whether the choice succeeded, so that a rule is extracted from it.
        /// </summary>
        public bool CheckExtraction()
        {
            return Feedback >= Parameters.POSITIVE_MATCH_THRESHOLD;
        }

        /// <summary>
        /// One step of backpropagation of the chosen output's error on the current input; the
        /// other outputs are not trained. Nothing is learned for a choice this network lacks.
        /// </summary>
        public void Learn()
        {
            CommitLock.EnterWriteLock();
            if (Output.Contains(ChosenOutput))
            {
                double target = Feedback;
                if (NewInput != null)
                {
                    Dictionary<Guid, double> current = new Dictionary<Guid, double>(Input.UnboxedCollection);
                    Input = NewInput;
                    PropagateActivation();
                    target += Parameters.DISCOUNT * Output.UnboxedCollection.Values.Max();
                    foreach (KeyValuePair<Guid, double> i in current)
                        Input.UnboxedCollection[i.Key] = i.Value;
                }
                PropagateActivation();

                double o = Output[ChosenOutput];
                double outDelta = (target - o) * o * (1 - o);
                for (int j = 0; j < Hidden.Count; j++)
                {
                    double hiddenDelta = Hidden[j] * (1 - Hidden[j]) * HiddenToOutputWeights[j][ChosenOutput] * outDelta;
                    HiddenToOutputWeights[j][ChosenOutput] += Parameters.LEARNING_RATE * outDelta * Hidden[j];
                    foreach (KeyValuePair<Guid, double> i in Input.UnboxedCollection)
                        InputToHiddenWeights[i.Key][j] += Parameters.LEARNING_RATE * hiddenDelta * i.Value;
                    HiddenThresholds[j] -= Parameters.LEARNING_RATE * hiddenDelta;
                }
                OutputThresholds[ChosenOutput] -= Parameters.LEARNING_RATE * outDelta;
            }
            CommitLock.ExitWriteLock();
        }

        /// <summary>
        /// Parameters of the network. The defaults are the plainest that learn: a learning rate of
        /// 1 (the rate the simulation's agent sets), no discount, so that the target is the
        /// feedback, which stays within the outputs' range of 0 to 1, and the positive match
        /// threshold of 0.5 that the rules and the ACS use.
        /// </summary>
        [DataContract(Namespace = "CLARIONLibrary")]
        public class SimplifiedQBPNetworkParameters : NeuralNetworkParameters
        {
            public SimplifiedQBPNetworkParameters()
            {
                LEARNING_RATE = 1;
                DISCOUNT = 0;
                POSITIVE_MATCH_THRESHOLD = 0.5;
            }

            public SimplifiedQBPNetworkParameters(SimplifiedQBPNetworkParameters p) : base(p)
            {
                LEARNING_RATE = p.LEARNING_RATE;
                DISCOUNT = p.DISCOUNT;
                POSITIVE_MATCH_THRESHOLD = p.POSITIVE_MATCH_THRESHOLD;
            }

            [DataMember] public double LEARNING_RATE { get; set; }
            /// <summary>The weight of the largest output on the new input in the target.</summary>
            [DataMember] public double DISCOUNT { get; set; }
            /// <summary>The feedback at or above which a choice succeeded.</summary>
            [DataMember] public double POSITIVE_MATCH_THRESHOLD { get; set; }
        }

        /// <summary>
        /// Generates networks from their arguments, matched by type: an EligibilityChecker and
        /// SimplifiedQBPNetworkParameters, both optional.
        /// </summary>
        public class SimplifiedQBPNetworkFactory : IimplicitComponentFactory<SimplifiedQBPNetwork>
        {
            public SimplifiedQBPNetwork Generate(params object[] parameters)
            {
                EligibilityChecker em = parameters.OfType<EligibilityChecker>().LastOrDefault();
                SimplifiedQBPNetworkParameters pars = parameters.OfType<SimplifiedQBPNetworkParameters>().LastOrDefault();
                pars = (pars == null) ? new SimplifiedQBPNetworkParameters() : new SimplifiedQBPNetworkParameters(pars);
                SimplifiedQBPNetwork n = new SimplifiedQBPNetwork(pars, em);
                n.FactoryParameters = (em == null) ? new object[] { pars } : new object[] { pars, em };
                return n;
            }
        }
    }
}
