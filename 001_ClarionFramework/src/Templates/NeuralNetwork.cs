namespace Clarion.Framework.Templates
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using Clarion.Framework.Core;

    /// <summary>
    /// Class for supporting the development of components which resemble neural networks in
    /// structure. Specifically, this class provides default implementations for feedforward,
    /// fully connected neural networks with thresholds.
    /// </summary>
    [DataContract(Namespace="CLARIONLibrary")]
    public abstract class NeuralNetwork : ImplicitComponent
    {
        [DataMember(Name = "HiddenLayer")] 
        List<double> hidden;
        [DataMember(Name = "HiddenLayerCount")]
        int numHidden;
        [DataMember(Name = "HiddenThresholds")]
        List<double> hT; // thresholds for the hidden neurons
        [DataMember(Name = "OutputThresholds")]
        Dictionary<Guid, double> oT; // thresholds for the output neurons 
        [DataMember(Name = "InputToHiddenWeights")]
        Dictionary<Guid, List<double>> i2hW; // input to hidden weights, first index is the input neuron, second index is the neuron in hidden layer
        [DataMember(Name = "HiddenToOutputWeights")]
        List<Dictionary<Guid, double>> h2oW; // hidden to output weights, first index is the neuron in the hidden layer, second is the output neuron

        /// <summary>
        /// <p>
        /// Implementation for this method may vary. An implicit component containing
        /// a neural network must have some default way of propagating hidden layer
        /// activation.
        /// </p><p> 
        /// Typically, this method should use the "Hidden" field to store the activations
        /// of the hidden layer, and make use of the better-encapsulated weight and threshold
        /// variable pairs.
        /// </p>
        /// </summary>
        protected abstract void ComputeHiddenActivation();

        /// <summary>
        /// <p>
        /// Implementation for this method may vary. An implicit component containing
        /// a neural network must have some default way of propagating output layer
        /// activation.
        /// </p><p>
        /// Typically, this method should use the "Output" variable from the ImplicitComponent
        /// interface to store the activations of the output layer. Furthermore, it should rely
        /// on the hidden layer activations stored in the "Hidden" field from this class.
        /// </p>
        /// </summary>
        protected abstract void ComputeOutputActivation();

        Random nRand = new Random();
        
        /// <summary>
        /// Initializes a neural network with the specified parameters
        /// and eligibility checker (if applicable).
        /// </summary>
        /// <param name="pars">Parameters for the neural network</param>
        /// <param name="elChecker">Eligibility checker - may be null</param>
        protected NeuralNetwork(NeuralNetworkParameters pars, EligibilityChecker elChecker = null)
            : base(pars, elChecker)
        {
        }

        /// <summary>
        /// Initializes the connection weights and bias terms/thresholds for this neural network. The weights
        /// and bias terms are generated via the method described at:
        /// <c>http://www.velocityreviews.com/forums/t141557-neural-network-weight-initialization.html</c> 
        /// with boundaries set by the parameters that apply to this particular instance.
        /// </summary>
        /// <remarks>
        /// Initializing weights should be called before committing a neural network component!
        /// </remarks> 
        public override void Commit()
        {
            // The write lock is held across initialization and the base commit so that no
            // activation or HiddenCount change can run against half-built weight tables.
            CommitLock.EnterWriteLock();          
            
            // Weights and thresholds are only generated when asked; otherwise previously loaded or
            // learned tables are kept, fitted to the nodes added or removed since.
            if (InitializeOnCommit)
                InitializeWeights();
            else
                FitWeights();

            // The base commit is called after the weights are built, because initialization still
            // needs to change the hidden layer before the component becomes read-only.
            base.Commit();
            
            CommitLock.ExitWriteLock();
        }

        /// <summary>
        /// <p>
        /// Feeds input data to the hidden layer of this neural network. Either random weights or
        /// weights from a past learning session that have been loaded in will be used unless new
        /// weights are learned. Any thresholds will also be applied.
        /// </p><p>
        /// Typically, the input activation is passed ot the function via the "Input" dictionary
        /// in the ImplicitComponent class.
        /// </p> 
        /// </summary>
        public override void PropagateActivation()
        {
            // A write lock, not a read lock, is taken, so only one activation pass at a time can
            // write the hidden and output activations.
            CommitLock.EnterWriteLock();

            // Only a committed component has weight tables to use.
            if (IsReadOnly)
            {
                try
                {
                    ComputeHiddenActivation();
                    ComputeOutputActivation();
                }
                finally
                {
                    CommitLock.ExitWriteLock();
                }
            }
            else
            {
                // The lock is released before throwing so a failed call does not leave the
                // component locked.
                CommitLock.ExitWriteLock();
                throw new InvalidOperationException("This component MUST be committed before it can be used. " +
                    "To commit the component, call the \"Agent.Commit\" method from the agent in which this " +
                    "component was initialized, passing the component as an input parameter.");
            }
        }

        /// <summary>
        /// Initializes the weights of the neural network using a weight
        /// generation strategy where the weights are drawn from a random
        /// distribution with boundaries set up by the parameters given
        /// by specific network instances.
        /// </summary>
        /// <remarks>
        /// Implemented via http://www.velocityreviews.com/forums/t141557-neural-network-weight-initialization.html
        /// with the learning rate boundaries set by the parameters. We do not use an exact solution from the above link 
        /// since the work of LeCun et al. on the subject is not readily available in English.
        /// </remarks> 
        void InitializeWeights()
        {
            // Hidden is null only when HiddenCount was never set before commit; the size then
            // defaults to the integer mean of input and output counts, e.g. 5 inputs and 2 outputs
            // give (5 + 2) / 2 = 3 hidden neurons. A count set earlier is kept as is.
            if (Hidden == null)
                HiddenCount = (Input.Count + Output.Count) / 2;

            // One threshold per hidden neuron, in the same order as the hidden list.
            hT = new List<double>(hidden.Count);
            for (int i = 0; i < hidden.Count; i++) 
            {
                hT.Add(RandomThresholds());
            }

            oT = new Dictionary<Guid, double>(Output.Count);
            foreach (Guid outId in Output.UnboxedCollection.Keys)
            {
                oT[outId] = RandomThresholds();
            }

            // The first key is the input id, and the list index is the hidden neuron; each list
            // has exactly hidden.Count entries.
            i2hW = new Dictionary<Guid, List<double>>(Input.Count);
            foreach (Guid inId in Input.UnboxedCollection.Keys)
            {
                i2hW[inId] = new List<double>(hidden.Count);
                for (int j = 0; j < hidden.Count; j++)
                {
                    // An empty slot is added first because indexing a List only works for entries
                    // that already exist.
                    i2hW[inId].Add(0);
                    i2hW[inId][j] = RandomWeights();
                }
            }

            // The first index is the hidden neuron, and the inner key is the output id, so each
            // inner dictionary covers every output.
            h2oW = new List<Dictionary<Guid, double>>(hidden.Count);
            for (int i = 0; i < hidden.Count; i++) {
                h2oW.Add(new Dictionary<Guid, double>(Output.Count));
                foreach (Guid outId in Output.UnboxedCollection.Keys)
                {
                    h2oW[i][outId] = RandomWeights();
                }
            }
        }

        /// <summary>
        /// Fits the weight and threshold tables to the nodes the layers hold now: the weights of
        /// the nodes that stay are kept, new nodes get random ones as on initialization, and those
        /// of removed nodes are dropped. The hidden layer keeps its size.
        /// </summary>
        void FitWeights()
        {
            foreach (Guid inId in i2hW.Keys.Where(id => !Input.Contains(id)).ToList())
                i2hW.Remove(inId);
            foreach (Guid inId in Input.UnboxedCollection.Keys.Where(id => !i2hW.ContainsKey(id)))
                i2hW[inId] = hidden.Select(h => RandomWeights()).ToList();

            foreach (Guid outId in oT.Keys.Where(id => !Output.Contains(id)).ToList())
            {
                oT.Remove(outId);
                foreach (Dictionary<Guid, double> w in h2oW)
                    w.Remove(outId);
            }
            foreach (Guid outId in Output.UnboxedCollection.Keys.Where(id => !oT.ContainsKey(id)))
            {
                oT[outId] = RandomThresholds();
                foreach (Dictionary<Guid, double> w in h2oW)
                    w[outId] = RandomWeights();
            }
        }

        /// <summary>
        /// Generates random weights (use on initialization) according to a
        /// density set up by the parameters passed in.
        /// </summary>
        private double RandomWeights()
        {
            // Each weight is drawn from one of two halves chosen by a coin flip: with the default
            // bounds of -0.01 and 0.01, half the weights fall in (-0.01, 0] and half in [0, 0.01).
            // The lower bound is multiplied by NextDouble, so it only yields negatives when it is
            // set below zero.
            return (nRand.NextDouble() < 0.5) ? (nRand.NextDouble() * Parameters.INITIAL_WEIGHTS_LOWER_BOUND) :
                (nRand.NextDouble() * Parameters.INITIAL_WEIGHTS_UPPER_BOUND); 
        }

        private double RandomThresholds()
        {
            // Same two-sided draw as RandomWeights, but with the threshold bounds; with the
            // defaults a threshold lands in (-0.1, 0.1).
            return (nRand.NextDouble() < 0.5) ? (nRand.NextDouble() * Parameters.INITIAL_THRESHOLDS_LOWER_BOUND) :
                (nRand.NextDouble() * Parameters.INITIAL_THRESHOLDS_UPPER_BOUND);
        }

        [OnDeserialized]
        void CompleteDeserialization(StreamingContext sc)
        {
            // The generator is not a data member, so after deserialization the field initializer
            // has not run and it would stay null; it is recreated here so weights can be
            // reinitialized.
            nRand = new Random();
        }

        public static NeuralNetworkParameters GlobalParameters
        {
            get { return g_p; }
        }

        /// <summary>
        /// The static global parameters are written out with every network and replaced by the copy
        /// read back on deserialization, so loading a network resets the defaults shared by all
        /// networks.
        /// </summary>
        [DataMember(Name = "GlobalParametersInstance")]
        private NeuralNetworkParameters GlobalParametersSerialization 
        {
          get { return g_p; }
          set { g_p = value; }
        }

        protected List<double> Hidden
        {
            get { return hidden; }
        }
        public int HiddenCount
        {
            get { return numHidden; }
            set
            {
                // The setter can run while Commit holds the write lock, since InitializeWeights
                // sets HiddenCount from inside it. Trying to take the read lock there would fail
                // under the lock's recursion rules, so the lock is only entered when this thread
                // holds none.
                if(!CommitLock.IsReadLockHeld && !CommitLock.IsWriteLockHeld)
                {
                    CommitLock.EnterReadLock();
                
                    // Once the component is committed and read-only, a new count is ignored
                    // silently rather than rebuilding the hidden layer under the existing weights.
                    if(!IsReadOnly)
                    {
                        // The hidden layer is rebuilt from scratch with every activation zeroed;
                        // numHidden is taken from the list so the two always agree.
                        hidden = new List<double>(value);
                        for (int i = 0; i < value; i++) hidden.Add(0.0);
                        numHidden = hidden.Count;
                    }

                    CommitLock.ExitReadLock();
                }
                else
                {
                    if(!IsReadOnly)
                    {
                        hidden = new List<double>(value);
                        for (int i = 0; i < value; i++) hidden.Add(0.0);
                        numHidden = hidden.Count;
                    }
                }
            }
        }
        protected List<double> HiddenThresholds
        {
            get { return hT; }
        }
        protected Dictionary<Guid, List<double>> InputToHiddenWeights
        {
            get { return i2hW; }
        }
        protected List<Dictionary<Guid, double>> HiddenToOutputWeights
        {
            get { return h2oW; }
        }
        protected Dictionary<Guid, double> OutputThresholds
        {
            get { return oT; }
        }

        public new NeuralNetworkParameters Parameters { get { return (NeuralNetworkParameters)base.Parameters; } }

        /// <summary>
        /// The global instance is created with isGlobal set, so it subscribes to the global change
        /// event as soon as the type is first used.
        /// </summary>
        private static NeuralNetworkParameters g_p = new NeuralNetworkParameters(true);

        /// <summary>
        /// Encapsulates parameters used in conjunction with a neural network to perform certain
        /// functions. This class is the superclass of all parameters for neural networks in
        /// CLARION.
        /// </summary>
        [DataContract(Namespace="CLARIONLibrary")]
        public class NeuralNetworkParameters : ImplicitComponentParameters
        {
            static event EventHandler<ParameterChangeRequestedEventArgs> g_NeuralNetwork_pEvent;

            [DataMember(Name = "InitialWeightsUpperBound")]
            double upperInitW = .01;
            [DataMember(Name="InitialWeightsLowerBound")]
            double lowerInitW = -.01;
            [DataMember(Name="InitialThresholdUpperBound")]
            double upperInitT = 0.1;
            [DataMember(Name="InitialThresholdLowerBound")]
            double lowerInitT = -0.1;

            /// <summary>
            /// Instantiates a new NeuralNetworkParameters object with default
            /// parameters.
            /// </summary>
            /// <param name="isGlobal">Determines whether or not this parameter instance will serve as global parameters
            /// of the corresponding type CT</param>
            public NeuralNetworkParameters(bool isGlobal = false) : base(isGlobal) 
            {
                // Only global instances listen for global changes. Each constructor and
                // deserialization adds another handler, so every global instance created receives
                // every later global change.
                if (IsGlobal) g_NeuralNetwork_pEvent += Global_OnParameterChanged;
            }

            /// <summary>
            /// Initializes the parameters with the values of another parameter instance
            /// </summary>
            /// <param name="p">the NeuralNetworkParameters instance containing the desired parameters</param>
            public NeuralNetworkParameters(NeuralNetworkParameters p, bool isGlobal = false) : base(p, isGlobal)
            {
                if (IsGlobal) g_NeuralNetwork_pEvent += Global_OnParameterChanged;

                // The bounds are copied through the property setters, so copying into a global
                // instance raises change events for each of them.
                INITIAL_THRESHOLDS_LOWER_BOUND = p.INITIAL_THRESHOLDS_LOWER_BOUND;
                INITIAL_THRESHOLDS_UPPER_BOUND = p.INITIAL_THRESHOLDS_UPPER_BOUND;
                INITIAL_WEIGHTS_LOWER_BOUND = p.INITIAL_WEIGHTS_LOWER_BOUND;
                INITIAL_WEIGHTS_UPPER_BOUND = p.INITIAL_WEIGHTS_UPPER_BOUND;
            }

            [OnDeserialized]
            void CompleteDeserialization(StreamingContext sc)
            {
                if (IsGlobal)
                {
                    // Event subscriptions are not serialized, so a deserialized global instance
                    // has to subscribe again or it would stop following global changes.
                    g_NeuralNetwork_pEvent += Global_OnParameterChanged;
                }
            }

            /// <summary>
            /// The upper boundary on the random number generation procedure that creates
            /// weights for this neural network.
            /// </summary>
            public virtual double INITIAL_WEIGHTS_UPPER_BOUND
            {
                get { return upperInitW; }
                set 
                {
                    // The shared static flag stops a listener that writes this same property back,
                    // while the event is being raised, from raising it again. The event is raised
                    // before the field changes, so listeners see the old value in this instance
                    // and the requested one in the tuple.
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked) 
                    {                                                                         
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        // The event is invoked without a null check; it always has at least one
                        // handler here because every global instance subscribes itself in its
                        // constructor or after deserialization.
                        g_NeuralNetwork_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("INITIAL_WEIGHTS_UPPER_BOUND", value, TimedEventArgs.Timings.NOW, -1)));
                        upperInitW = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;                         
                    }                                                                                                           
                    else upperInitW = value;
                }
            }

            /// <summary>
            /// The lower boundary on the random number generation procedure that creates
            /// weights for this neural network.
            /// </summary>
            public virtual double INITIAL_WEIGHTS_LOWER_BOUND
            {
                get { return lowerInitW; }
                set 
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked) 
                    {                                                                         
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_NeuralNetwork_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("INITIAL_WEIGHTS_LOWER_BOUND", value, TimedEventArgs.Timings.NOW, -1)));
                        lowerInitW = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;                         
                    }                                                                                                           
                    else lowerInitW = value;
                }
            }

            /// <summary>
            /// The upper boundary on the random number generation procedure that creates
            /// initial thresholds in the neurons of the hidden layer of this neural network.
            /// </summary>
            public virtual double INITIAL_THRESHOLDS_UPPER_BOUND
            {
                get
                {
                    return upperInitT;
                }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_NeuralNetwork_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("INITIAL_THRESHOLDS_UPPER_BOUND", value, TimedEventArgs.Timings.NOW, -1)));
                        upperInitT = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else upperInitT = value;
                }
            }

            /// <summary>
            /// The lower boundary on the random number generation procedure that creates
            /// initial thresholds in the neurons of the hidden layer of this neural network.
            /// </summary>
            public virtual double INITIAL_THRESHOLDS_LOWER_BOUND
            {
                get
                {
                    return lowerInitT;
                }
                set
                {
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_NeuralNetwork_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("INITIAL_THRESHOLDS_LOWER_BOUND", value, TimedEventArgs.Timings.NOW, -1)));
                        lowerInitT = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else lowerInitT = value;
                }
            }

            public new bool ELIGIBILITY
            {
                get { return base.ELIGIBILITY; }
                set
                {
                    // ELIGIBILITY hides the base property, so this notification happens only when
                    // the instance is reached through the NeuralNetworkParameters type; a call
                    // through the base type goes straight to the base setter.
                    if (IsGlobal && !ClarionComponentParameters.ParameterChange_EventInvoked)
                    {
                        ClarionComponentParameters.ParameterChange_EventInvoked = true;
                        g_NeuralNetwork_pEvent(this, new ParameterChangeRequestedEventArgs(-1, null, new ParameterTuple("ELIGIBILITY", value, TimedEventArgs.Timings.NOW, -1)));
                        base.ELIGIBILITY = value;
                        ClarionComponentParameters.ParameterChange_EventInvoked = false;
                    }
                    else base.ELIGIBILITY = value;
                }
            }
        }
    }
}
