using System;
using System.Linq;
using Clarion.Framework;
using System.Threading;
using Clarion.Framework.Templates;
using Clarion.Framework.ActionCenteredSubsystem;
using Clarion.World;
using VRepProxy.Objects;

namespace ClarionSimulation
{
    public class ClarionAgent
    {
        // THREAD TO RUN THE AGENT CALCULUS
        private Thread runThread;

        // CLARION AGENT
        private Agent CurrentAgent;

        /// <summary>
        /// -1 means run without limit, because the cycle counter starts at 0 and only counts up.
        /// </summary>
        public double MaxNumberOfCognitiveCycles = -1;
        private double CurrentCognitiveCycle = 0; // increments

        /// <summary>
        /// Milliseconds passed to Thread.Sleep; zero or a negative value skips the delay.
        /// </summary>
        public int TimeBetweenCognitiveCycles = 5;

        // -------------------------------------------------------------------
        // Events -- Receptors
        // -------------------------------------------------------------------
        public event InputVisualSensorialInformationEventHandler OnNewVisualSensorialInformation;
        // -------------------------------------------------------------------
        // Events -- Output
        // -------------------------------------------------------------------
        public event OutputActionChunkEventHandler OnNewExternalActionSelected;


        // -------------------------------------------------------------------
        // Global Constants & Variables
        // -------------------------------------------------------------------
        // - Dimension string names -
        private string DIMENSION_SENSOR = "SensorialInformation";
        private string DIMENSION_TARGET_AHEAD = "TargetAhead";
        private string DIMENSION_SOMETHING_AT_FRONT = "SomethingAtFront";
        private string DIMENSION_SOMETHING_AT_LEFT = "SomethingAtLeft";
        private string DIMENSION_SOMETHING_AT_RIGHT = "SomethingAtRight";
        private string DIMENSION_SOMETHING_AT_BACK = "SomethingAtBack";
        // ---------------
        // - PERCEPTIONS -
        // ---------------               
        // - Target ahead sensor
        DimensionValuePair InputTargetAhead;
        // - Something at front sensor
        DimensionValuePair InputSomethingAtFront;
        // ----------------
        // - OUTPUT ACTIONS -
        // ----------------
        //Output action chunks
        ExternalActionChunk OutputMove;
        /// <summary>
        /// LEFT and RIGHT chunks are built but no rule is committed for them.
        /// </summary>
        ExternalActionChunk OutputLeft;
        ExternalActionChunk OutputRight;
        ExternalActionChunk OutputBack;

        // -------------------------------------------------------------------
        // CONSTRUCTOR
        // -------------------------------------------------------------------
        public ClarionAgent()
        {
            //ensure we create the world first before doing anything else as it initializes a lot of stuff
            CurrentAgent = World.NewAgent("Current Agent");

            // Both inputs share one dimension name and differ only by value, so the rules tell
            // them apart by value.
            InputTargetAhead = World.NewDimensionValuePair(DIMENSION_SENSOR, DIMENSION_TARGET_AHEAD);
            InputSomethingAtFront = World.NewDimensionValuePair(DIMENSION_SENSOR, DIMENSION_SOMETHING_AT_FRONT);
         
            // Chunk labels are the enum names, and RunThread parses the chosen label back into the
            // enum.
            OutputMove = World.NewExternalActionChunk(ClarionAgentActionType.MOVE.ToString());
            OutputLeft = World.NewExternalActionChunk(ClarionAgentActionType.LEFT.ToString());
            OutputRight = World.NewExternalActionChunk(ClarionAgentActionType.RIGHT.ToString());
            OutputBack = World.NewExternalActionChunk(ClarionAgentActionType.BACK.ToString());

            // Created here but started only in Run, after the rules have been committed.
            runThread = new Thread(new ParameterizedThreadStart(RunThread));

            Console.WriteLine("Agent started");

        }

        // -------------------------------------------------------------------
        // PUBLIC METHODS
        // -------------------------------------------------------------------

        public void Run()
        {
            Console.WriteLine("Running Simulation ...");
            // A Thread object can be started only once, so after the loop ends or the thread is
            // aborted, Run does nothing because runThread is never recreated.
            if (runThread != null && !runThread.IsAlive)
            {
                // First the CLARION architecture is built in
                SetupAgentInfraStructure();
                
                // After that the simulation can run
                if(OnNewVisualSensorialInformation != null)
                {
                    // The thread only starts when a perception handler is subscribed, because
                    // RunThread calls it every cycle without a null check.
                    runThread.Start(null);
                }
            }
        }

        public void Abort(bool deleteAgent)
        {
            Console.WriteLine("Aborting ...");

            if (runThread != null && runThread.IsAlive)
            {
                // Thread.Abort raises a ThreadAbortException inside the loop, possibly mid-cycle,
                // so an action event may or may not have been sent for that cycle.
                runThread.Abort();
            }

            if (CurrentAgent != null)
            {
                //delete the generated agent, this will delete all allocated resources (buffers, etc.)
                if (deleteAgent)
                {
                    // After Die the agent is not rebuilt, so calling Run again would work with a
                    // dead agent.
                    CurrentAgent.Die();
                }
            }

        }

        // -------------------------------------------------------------------
        // PRIVATE METHODS
        // -------------------------------------------------------------------
        private void SetupAgentInfraStructure()
        {
            SetupACS();
        }

        // Motivational subsystem (not set up)
        private void SetupMS()
        {
        }

        // Then we must arrange the Action-Centered Subsystem (ACS)
        private void SetupACS()
        {
            //Clarion.World creates wedges with specific factories
            //to create an instance of rules (for example, creating an FixedRule)
            //First we provide a support calculating delegate for it
            SupportCalculator fixedRuleDelegateMove = new SupportCalculator(FixedRuleDelegateMove);
            //This initializes a Fixed Rule

            FixedRule fixedRuleMove = AgentInitializer.InitializeActionRule<FixedRule>(CurrentAgent, FixedRule.Factory,
                OutputMove, //Move Action 
                fixedRuleDelegateMove);//Support Calculator

            //This adds the new rule to the agent's action rules collection
            CurrentAgent.Commit(fixedRuleMove);


            // Back is the only action triggered by proximity; there are no rules for left or right
            // avoidance.
            SupportCalculator fixedRuleDelegateAvoidColissionAtFront = new SupportCalculator(FixedRuleDelegateAvoidColissionAtFront);

            FixedRule fixedRuleBack = AgentInitializer.InitializeActionRule<FixedRule>(CurrentAgent, FixedRule.Factory,
                OutputBack, //Action Back
                fixedRuleDelegateAvoidColissionAtFront);  //Support calculator

            CurrentAgent.Commit(fixedRuleBack);

            #region Action Selection Parameters -> escolha as regras

            CurrentAgent.ACS.Parameters.PERFORM_RER_REFINEMENT = false;
            // A fixed level selection with only the fixed-rule measure at 1.0 makes the fixed
            // rules alone decide the action, and ALWAYS_EXPLOIT removes random exploration.
            CurrentAgent.ACS.Parameters.LEVEL_SELECTION_METHOD = LevelSelectionMethods.FIXED;
            CurrentAgent.ACS.Parameters.LEVEL_SELECTION_OPTION = LevelSelectionOptions.ALWAYS_EXPLOIT;
            CurrentAgent.ACS.Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE = 1.0;
            CurrentAgent.ACS.Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE = 0.0;
            CurrentAgent.ACS.Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE = 0.0;
            CurrentAgent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 0.0;

            #endregion  
        }

        /// <summary>
        /// Converts the perceptions generated externally into internal activation format
        /// </summary>
        /// <param name="sensorialInformation">
        /// Perceptions of the environment using visual and spatial sensorial capabilities</param>
        //perceive the world and stuff
        private SensoryInformation MakePerceptionFromSensorialInput(Perceptions sensorialInformation)
        {
            SensoryInformation sensoryInformation = World.NewSensoryInformation( CurrentAgent,
                SensoryInformationIncrementOptions.IncludeDimensionNames);

            double[] proximityValues = sensorialInformation.getPerceivedDistance();
            //Uses the distance readings at indexes 1 to 6
            double minDistFromSomethingAtFront = new double[] { proximityValues[1], proximityValues[2], proximityValues[3],
                                                                proximityValues[4], proximityValues[5], proximityValues[6] }.Min();

            //Then get the perceived color
            string perceivedColor = sensorialInformation.getPerceivedColor();

            //Converts the color and distance read from the sensors into internal activation levels
            double    activationTargetAhead = ((perceivedColor == "blue" || 
                                                perceivedColor == "red" || 
                                                perceivedColor == "pink") 
                                                && (minDistFromSomethingAtFront) > 0.2) 
                                                        ? CurrentAgent.Parameters.MAX_ACTIVATION : 
                                                                        CurrentAgent.Parameters.MIN_ACTIVATION;
            sensoryInformation.Add(InputTargetAhead, activationTargetAhead);

            //Same with proximityValues
            double activationSomethingAtFront = ((minDistFromSomethingAtFront) < 0.2) 
                                                    ? CurrentAgent.Parameters.MAX_ACTIVATION : 
                                                                CurrentAgent.Parameters.MIN_ACTIVATION;            
            sensoryInformation.Add(InputSomethingAtFront, activationSomethingAtFront);

            //returns the converted perceptions
            return sensoryInformation;
        }

        //The rules below defines conditions for the types of actions and where they are supposed to be triggered.
        //Description of FixedRuleDelegateAvoidColissionAtFront:
        //The Robot will evite the colission at front maxing the MAX ACTIVATION
        private double FixedRuleDelegateAvoidColissionAtFront(ActivationCollection currentInput, Rule target)
        {
            // Returns full support only when the front input carries exactly MAX_ACTIVATION; any
            // other value gives zero support, so this rule can only fire when the perception step
            // set the front flag.
            return (currentInput.Contains(InputSomethingAtFront, CurrentAgent.Parameters.MAX_ACTIVATION)) ? 1.0 : 0.0;
        }

        //Description of FixedRuleDelegateMove:
        //The Robot will move toward the target with the MAX ACTIVATION, if it not already there
        private double FixedRuleDelegateMove(ActivationCollection currentInput, Rule target)
        {
            // Same all-or-nothing support as the back rule, keyed on the target-ahead input
            // instead.
            return (currentInput.Contains(InputTargetAhead, CurrentAgent.Parameters.MAX_ACTIVATION)) ? 1.0 : 0.0;
        }

        // -------------------------------------------------------------------
        // EXECUTION METHODS ON A THREAD
        // -------------------------------------------------------------------
        private void RunThread(object obj)
        {
            Console.WriteLine("Starting Cognitive Cycle ... press CTRL-C to finish !");
            // Runs until the cycle count equals MaxNumberOfCognitiveCycles; with the default of -1
            // the counter starts at 0 and only grows, so the loop never ends on its own and only
            // Abort stops it.
            while (CurrentCognitiveCycle != MaxNumberOfCognitiveCycles)
            {
                // Perceive the enviroment using sensors (Event -- InputVisualSensorialInformation)
                Perceptions agentPerceptions = OnNewVisualSensorialInformation();

                // Create the external perception from the agent sensors
                SensoryInformation externalSensoryData = MakePerceptionFromSensorialInput(agentPerceptions);

                // Agent perceives the world
                CurrentAgent.Perceive(externalSensoryData);

                // - UPDATE ACS -----------------------
                ExternalActionChunk chosen = CurrentAgent.GetChosenExternalAction(externalSensoryData);
                // The label is the enum name passed to NewExternalActionChunk in the constructor,
                // so the Enum.Parse below round-trips it; renaming an enum member without
                // rebuilding the chunks makes the parse throw.
                string externalAction = chosen.LabelAsIComparable.ToString();
                // ------------------------------------

                // Event -- New action selected to execute
                ClarionAgentActionType _clarionAction =
                    ((ClarionAgentActionType)Enum.Parse(typeof(ClarionAgentActionType), externalAction, true));
                
                // send external output to the output end point
                if(OnNewExternalActionSelected != null)
                {// Event -- OutputActionChunk
                    // Called on the agent thread, so subscribers run off the caller's thread.
                    OnNewExternalActionSelected(_clarionAction);
                }

                CurrentCognitiveCycle++;
                if (TimeBetweenCognitiveCycles > 0)
                {
                    //Delay between each run cycle
                    Thread.Sleep(TimeBetweenCognitiveCycles);
                }
            }
        }

    }
}
