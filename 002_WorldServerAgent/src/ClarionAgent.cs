using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WorldServerLibrary.Model;

namespace WorldServerAgent
{
    #region ClarionAgentActionType

    /// <summary>
    /// This is the list of actions the agent can choose from in this game
    /// </summary>
    public enum ClarionAgentActionType { DO_NOTHING, ROTATE_CLOCKWISE, GO_AHEAD, GO_TO_JEWEL, GO_TO_FOOD, SACK_IT };

    #endregion

    /// <summary>
    /// Runs a fixed-rule CLARION agent on its own thread, turning each batch of seen things into
    /// one action per cognitive cycle.
    /// </summary>
    public class ClarionAgent
    {
        #region Instance Variables
        /// <summary>
        /// Indices 0 to 2 hold the X1, Y1 and distance of the nearest goal jewel, written when a
        /// jewel perception is produced; index 3 is never written here.
        /// </summary>
        public double[] param = new double[4];
        /// <summary>
        /// Same layout as param but for the nearest food, written only on the low-energy path.
        /// </summary>
        public double[] param_food = new double[4];
        public string foodName = "";
        /// <summary>
        /// Fuel and ActiveGoals are read from this object every cycle, so the caller must keep it
        /// current before each perception.
        /// </summary>
        public Creature Creature = new Creature();
        #region Agent Infrastructure
        private string SENSOR_VISUAL_DIMENSION = "VisualSensor";
        private string DIMENSION_WALL_AHEAD = "WallAhead";
        private int JEWEL_DETECTED = 0;
        private string DIMENSION_FOOD_AHEAD = "FoodAhead";
        private string DIMENSION_SACK_IT = "SackIt";
        /// <summary>
        /// Cleared every cycle, so it only holds jewels first added during the current cycle.
        /// </summary>
        private List<Thing> JewelListSeen = new List<Thing>();
        /// <summary>
        /// Kept across cycles so jewels that left the field of view can still be targeted; entries
        /// are removed once an item with the same trimmed name is within pickup range.
        /// </summary>
        private List<Thing> JewelList = new List<Thing>();
        private List<Thing> FoodList = new List<Thing>();
        public Thing SackItItem;
        private DimensionValuePair InputWallAhead;
        private DimensionValuePair InputJewel;
        private DimensionValuePair InputFoodAhead;
        private DimensionValuePair InputSackIt;
        private ExternalActionChunk OutputRotateClockwise;
        private ExternalActionChunk OutputGoAhead;
        private ExternalActionChunk OutputGoToJewel;
        private ExternalActionChunk OutputGoToFood;
        private ExternalActionChunk OutputSackIt;
        private Thread runThread;
        private Agent CurrentAgent;
        
        #endregion
        #region Simulation Constrains
        /// <summary>
        /// The maximum number of cognitive cycles you would like to run in the simulation.
        /// A negative value causes the simulation to run until aborted by the user.
        /// </summary>
        public double MaxNumberOfCognitiveCycles = -1;
        /// <summary>
        /// The current cognitive cycle where the simulation is running.
        /// This value increses after each successful call to the event handler `OnNewVisualSensorialInformation`
        /// </summary>
        private double CurrentCognitiveCycle = 0;
        /// <summary>
        /// The fixed amount of time in miliseconds to wait between performing cognitive cycles in the simulation.
        /// </summary>
        public int TimeBetweenCognitiveCycles = 0;
        #endregion
        #endregion

        #region Eventos

        /// <summary>
        /// This event is invoke everytime the agent request new sensorial information to
        /// decide which action should perform, inside the event handler you should process
        /// all information you receive and act to produce changes in the agent internal 
        /// drivers before the agent run a cognitive cycle
        /// </summary>
        public event InputVisualSensorialInformationEventHandler OnNewVisualSensorialInformation;
        /// <summary>
        /// This event is invoke everytime the agent choose an action to be performed in the world
        /// </summary>
        public event OutputActionChunkEventHandler OnNewExternalActionSelected;

        #endregion
        #region Constructors and initializer
        /// <summary>
        /// Default Constructor, initialize all the CLARION agent structure, needs to be called
        /// before any usage of this class
        /// </summary>
        public ClarionAgent()
        {
            CurrentAgent = World.NewAgent("Current Agent");

            InputWallAhead = World.NewDimensionValuePair(SENSOR_VISUAL_DIMENSION, DIMENSION_WALL_AHEAD);
            // Uses an integer value while the other inputs use strings; each input is a distinct
            // value of the same visual dimension.
            InputJewel = World.NewDimensionValuePair(SENSOR_VISUAL_DIMENSION, JEWEL_DETECTED);
            InputFoodAhead = World.NewDimensionValuePair(SENSOR_VISUAL_DIMENSION, DIMENSION_FOOD_AHEAD);
            InputSackIt = World.NewDimensionValuePair(SENSOR_VISUAL_DIMENSION, DIMENSION_SACK_IT);

            OutputRotateClockwise = World.NewExternalActionChunk(ClarionAgentActionType.ROTATE_CLOCKWISE.ToString());
            OutputGoAhead = World.NewExternalActionChunk(ClarionAgentActionType.GO_AHEAD.ToString());
            OutputGoToJewel = World.NewExternalActionChunk(ClarionAgentActionType.GO_TO_JEWEL.ToString());
            OutputGoToFood = World.NewExternalActionChunk(ClarionAgentActionType.GO_TO_FOOD.ToString());
            OutputSackIt = World.NewExternalActionChunk(ClarionAgentActionType.SACK_IT.ToString());
            // Created once, so Run can start the cycle only a single time; a thread that has
            // finished cannot be started again.
            runThread = new Thread(RunThread);

            Console.WriteLine("Agent started");
        }

        #endregion
        #region Run and Abort cycle methods
        /// <summary>
        /// This method initialize the agent's run cycle, before any call to this method you must first
        /// setup all the fixed rules needed for the simulation and make sure your event handler to 
        /// gather information is running and collecting information since the very first simulation step
        /// </summary>
        public void Run()
        {
            Console.WriteLine("Running ...");
            // The IsAlive check keeps a second call from setting up the rules again while the
            // thread is running.
            if (runThread != null && !runThread.IsAlive)
            {
                SetupAgentInfraStructure();
                // Without a sensor handler the thread never starts, because the loop calls the
                // handler with no null check.
                if (OnNewVisualSensorialInformation != null)
                {
                    runThread.Start();
                }
            }
        }
        /// <summary>
        /// THis method abort the agent run cycle, this is called automatically when the agent reachs it's simulation
        /// goal, but you could use it to terminate the agent's run cycle before this time.
        /// </summary>
        /// <param name="deleteAgent">This flag control whenever you are cleaning all the memory used, 
        /// by setting this flag to `true` you make sure all the agents wil be deleted, very useful when
        /// you are creating more than one agent at once.</param>
        public void Abort(bool deleteAgent)
        {
            Console.WriteLine("Aborting ...");
            if (runThread != null && runThread.IsAlive)
            {

                // Thread.Abort raises ThreadAbortException inside the loop, so a cycle may stop
                // partway through.
                runThread.Abort();
            }
            if (CurrentAgent != null && deleteAgent == true)
            {
                CurrentAgent.Die();
            }
        }

        #endregion
        #region Build Agent's Memory System
        private void SetupAgentInfraStructure()
        {
            SetupACS();
        }
        private void SetupMS()
        {

        }
        /// <summary>
        /// This is the method in which you setup your agent's ACS fixed rules to interact with 
        /// the environment
        /// </summary>
        private void SetupACS()
        {
            SupportCalculator fixedRuleDelegate = FixedRuleDelegateToAvoidColissionWall;
            FixedRule fixedRule = AgentInitializer.InitializeActionRule(CurrentAgent, FixedRule.Factory, OutputRotateClockwise, fixedRuleDelegate);
            CurrentAgent.Commit(fixedRule);

            SupportCalculator fixedRuleDelegate2 = FixedRuleDelegateToGoAhead;
            FixedRule fixedRule2 = AgentInitializer.InitializeActionRule(CurrentAgent, FixedRule.Factory, OutputGoAhead, fixedRuleDelegate2);
            CurrentAgent.Commit(fixedRule2);

            SupportCalculator fixedRuleDelegate3 = FixedRuleDelegateToGoToJewel;
            FixedRule fixedRule3 = AgentInitializer.InitializeActionRule(CurrentAgent, FixedRule.Factory, OutputGoToJewel, fixedRuleDelegate3);
            CurrentAgent.Commit(fixedRule3);

            SupportCalculator fixedRuleDelegate4 = FixedRuleDelegateToGoToFood;
            FixedRule fixedRule4 = AgentInitializer.InitializeActionRule(CurrentAgent, FixedRule.Factory, OutputGoToFood, fixedRuleDelegate4);
            CurrentAgent.Commit(fixedRule4);

            SupportCalculator fixedRuleDelegate5 = FixedRuleDelegateSackIt;
            FixedRule fixedRule5 = AgentInitializer.InitializeActionRule(CurrentAgent, FixedRule.Factory, OutputSackIt, fixedRuleDelegate5);
            CurrentAgent.Commit(fixedRule5);

            // Only fixed rules take part: the fixed-rule level measure is 1 and every other level
            // is 0, so no learning changes the choice.
            CurrentAgent.ACS.Parameters.PERFORM_RER_REFINEMENT = false;
            CurrentAgent.ACS.Parameters.LEVEL_SELECTION_METHOD = ActionCenteredSubsystem.LevelSelectionMethods.COMBINED;
            CurrentAgent.ACS.Parameters.LEVEL_SELECTION_OPTION = ActionCenteredSubsystem.LevelSelectionOptions.FIXED;
            CurrentAgent.ACS.Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE = 1;
            CurrentAgent.ACS.Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE = 0;
            CurrentAgent.ACS.Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE = 0;
            CurrentAgent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 0;
        }

        #endregion
        #region Agent's Memory Input Adapter
        /// <summary>
        /// This method creates a new SensoryInformstion object from the extended input, which is the
        /// additional information the agent collects on the simulation.
        /// </summary>
        /// <param name="sensorialInformation">This is the sensorial information that our agent sees 
        /// on the map.</param>
        /// <returns></returns>
        private SensoryInformation MakePerceptionFromSensorialInput(IList<Thing> sensorialInformation)
        {
            // Each branch below returns as soon as it has set the inputs, so the order of the
            // checks sets priority: a category 1 thing within 35, then a pickable item within 40,
            // then food within 40 while fuel is at least 500, then low-fuel food, then goal
            // jewels, and finally rotating.
            SensoryInformation wmc = World.NewSensoryInformation(CurrentAgent, World.SensoryInformationIncrementOptions.DrivesChange);

            // Turns the agent away from a category 1 thing nearby before anything else is
            // considered.
            if (sensorialInformation.Where(item => item.CategoryId == 1 && item.DistanceToCreature <= 35).Any())
            {
                wmc.Add(InputSackIt, CurrentAgent.Parameters.MIN_ACTIVATION);
                wmc.Add(InputFoodAhead, CurrentAgent.Parameters.MIN_ACTIVATION);
                wmc.Add(InputJewel, CurrentAgent.Parameters.MIN_ACTIVATION);
                wmc.Add(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION);
                return wmc;
            }
            // Both lists are rebuilt from this cycle's view only; JewelList is not cleared.
            FoodList.Clear();
            JewelListSeen.Clear();

            foreach (Thing item in sensorialInformation)
            {
                // Any category other than 0, 21, 22 or 1 within 40 counts as pickable, and the
                // first such item in list order wins; it is kept in SackItItem for the action
                // handler.
                if(item.CategoryId!=0 && item.CategoryId != 21 && item.CategoryId != 22 && item.CategoryId != 1 && item.DistanceToCreature <= 40){
                    SackItItem = item;
                    if (JewelList.Any(w => w.Name.Trim() == item.Name.Trim()))
                    {
                        // Both sides are trimmed, as in the Any check above.
                        JewelList = JewelList.Where(x => x.Name.Trim() != item.Name.Trim()).ToList();
                        Console.WriteLine("Elimine una comida");
                    }
                    wmc.Add(InputSackIt, CurrentAgent.Parameters.MAX_ACTIVATION);
                    wmc.Add(InputFoodAhead, CurrentAgent.Parameters.MIN_ACTIVATION);
                    wmc.Add(InputJewel, CurrentAgent.Parameters.MIN_ACTIVATION);
                    return wmc;

                }

                // While fuel is at least 500, nearby food is treated as an obstacle so the agent
                // rotates instead of driving into it.
                if (item.CategoryId == 21 && item.DistanceToCreature <= 40 && Creature.Fuel >= 500)
                {
                    wmc.Add(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION);
                    wmc.Add(InputSackIt, CurrentAgent.Parameters.MIN_ACTIVATION);
                    wmc.Add(InputJewel, CurrentAgent.Parameters.MIN_ACTIVATION);
                    wmc.Add(InputFoodAhead, CurrentAgent.Parameters.MIN_ACTIVATION);
                    return wmc;
                }
                if (item.CategoryId == 21 && !FoodList.Any(w => w.Name.Trim() == item.Name.Trim()))
                {
                    FoodList.Add(item);
                }

                if (item.CategoryId == 3 && !JewelList.Any(w => w.Name.Trim() == item.Name.Trim()))
                {
                    JewelList.Add(item);
                    JewelListSeen.Add(item);
                    Console.WriteLine("Adicione una nueva joia");
                }
            }
            // The food list only includes food seen this cycle, so with low fuel and no food in
            // view the agent falls through to the jewel checks.
            if (Creature.Fuel < 500 && FoodList.Count>0)
            {
                Console.Out.WriteLine("Baja energia \n");
                // The nearest food is picked by distance, and coordinates are cut to int; for
                // example X1 = 120.7 is stored as 120.
                FoodList = FoodList.OrderBy(o => o.DistanceToCreature).ToList();
                param_food[0] = (int)FoodList[0].X1;
                param_food[1] = (int)FoodList[0].Y1;
                param_food[2] = (int)FoodList[0].DistanceToCreature;
                foodName = FoodList[0].Name;
                wmc.Add(InputWallAhead, CurrentAgent.Parameters.MIN_ACTIVATION);
                wmc.Add(InputSackIt, CurrentAgent.Parameters.MIN_ACTIVATION);
                wmc.Add(InputJewel, CurrentAgent.Parameters.MIN_ACTIVATION);
                wmc.Add(InputFoodAhead, CurrentAgent.Parameters.MAX_ACTIVATION);
                return wmc;
            }
            List<Thing> goalJewels = new List<Thing>();
            // Goal jewels seen for the first time this cycle take priority over remembered ones.
            foreach (Thing item in JewelListSeen)
            {
                if (Creature.ActiveGoals.Any(w => w.Trim().Equals(item.Material.Color.Trim()))){
                    goalJewels.Add(item);
                }
            }
            // Falls back to remembered jewels only when no new goal jewel was seen, so a closer
            // remembered jewel can be passed over.
            if (goalJewels.Count == 0)
            {
                foreach (Thing item in JewelList)
                {
                    if (Creature.ActiveGoals.Any(w => w.Trim().Equals(item.Material.Color.Trim())))
                    {
                        goalJewels.Add(item);
                    }
                }
            }
            if (goalJewels.Count > 0)
            {
                goalJewels = goalJewels.OrderBy(o => o.DistanceToCreature).ToList();
                param[0] = (int)goalJewels[0].X1;
                param[1] = (int)goalJewels[0].Y1;
                param[2] = (int)goalJewels[0].DistanceToCreature;
                // Only the jewel input is added; the rules treat the missing wall, pickup and food
                // inputs as not present at maximum.
                wmc.Add(InputJewel, CurrentAgent.Parameters.MAX_ACTIVATION);                        
                return wmc;
            }

            // The default outcome is to rotate in place so the view changes on the next cycle.
            wmc.Add(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION);
            wmc.Add(InputSackIt, CurrentAgent.Parameters.MIN_ACTIVATION);
            wmc.Add(InputJewel, CurrentAgent.Parameters.MIN_ACTIVATION);
            wmc.Add(InputFoodAhead, CurrentAgent.Parameters.MIN_ACTIVATION);
            return wmc;
        }

        #endregion

        #region ACS Fixed Rule Action Delegates

        private double FixedRuleDelegateToAvoidColissionWall(ActivationCollection currentInput, Rule target)
        {
            // Returns 1 only when the wall input is at maximum, which the perception sets for a
            // near category 1 thing, near food when fuel is high, and the fallback case.
            if (currentInput.Contains(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 1;
            }

            return 0;
        }
        private double FixedRuleDelegateSackIt(ActivationCollection currentInput, Rule target)
        {
            // Rotating has priority over picking up when both inputs are at maximum.
            if (currentInput.Contains(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 0;
            }

            if (currentInput.Contains(InputSackIt, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 1;
            }

            return 0;
        }

        private double FixedRuleDelegateToGoAhead(ActivationCollection currentInput, Rule target)
        {
            // Needs all three inputs at minimum; the jewel-only perception adds no wall or food
            // input, so this rule does not fire on that cycle.
            if ((currentInput.Contains(InputWallAhead, CurrentAgent.Parameters.MIN_ACTIVATION)) &&
                (currentInput.Contains(InputFoodAhead, CurrentAgent.Parameters.MIN_ACTIVATION)) &&
                (currentInput.Contains(InputJewel, CurrentAgent.Parameters.MIN_ACTIVATION)))
            {
                return 1;
            }

            return 0;
        }

        private double FixedRuleDelegateToGoToFood(ActivationCollection currentInput, Rule target)
        {
            if (currentInput.Contains(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 0;
            }

            if (currentInput.Contains(InputFoodAhead, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Fires only when the jewel input is at maximum and nothing with higher priority is.
        /// </summary>
        private double FixedRuleDelegateToGoToJewel(ActivationCollection currentInput, Rule target)
        {
            if (currentInput.Contains(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 0;
            }
            if (currentInput.Contains(InputSackIt, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 0;
            }

            if (currentInput.Contains(InputFoodAhead, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 0;
            }

            if (currentInput.Contains(InputJewel, CurrentAgent.Parameters.MAX_ACTIVATION))
            {
                return 1;
            }

            return 0;
        }

        #endregion

        #region Multy Thread Run
        /// <summary>
        /// This method collects new environment information for the agent, decide which action to perform via 
        /// the CLARION's cognitive cycle using the action selection rule, and send the action to be performed 
        /// on the simulation to the appropriate handler. 
        /// 
        /// Please note that the agent has been design to run in a separation thread from the main the thread since
        /// Windows Forms architecture is not thread safe most of the time so your GUI wouldn't be responsive
        /// </summary>
        /// <param name="obj">Required to stop compiler errors.</param>
        private void RunThread(object obj)
        {
            ClarionAgentActionType externalActionTypeSelected;

            Console.WriteLine("Starting Cognitive Cycle ... press CTRL-C to finish !");
            // With the default of -1 the count never equals the limit, so the loop runs until the
            // thread is aborted.
            while (CurrentCognitiveCycle != MaxNumberOfCognitiveCycles)
            {
                var sensorialInformation = OnNewVisualSensorialInformation();
                SensoryInformation perception = MakePerceptionFromSensorialInput(sensorialInformation);

                CurrentAgent.Perceive(perception);
                ExternalActionChunk chosenExternalAction = CurrentAgent.GetChosenExternalAction(perception);
                string ExternalActionLabel = chosenExternalAction.LabelAsIComparable.ToString();
                // The enum is parsed back from the chunk label, so chunk labels must match the
                // ClarionAgentActionType names.
                externalActionTypeSelected = (ClarionAgentActionType)Enum.Parse(typeof(ClarionAgentActionType), ExternalActionLabel, true);

                if (OnNewExternalActionSelected != null)
                {
                    OnNewExternalActionSelected(externalActionTypeSelected);
                }
                CurrentCognitiveCycle++;
                // A value of zero or below means the next cycle starts at once with no pause.
                if (TimeBetweenCognitiveCycles > 0)
                {
                    Thread.Sleep(TimeBetweenCognitiveCycles);
                }
            }
        }
        #endregion
    }
}
