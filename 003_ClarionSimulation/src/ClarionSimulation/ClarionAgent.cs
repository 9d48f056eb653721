/*
 * Runs a Clarion cognitive agent that steers one creature in a world and reports the actions it
 * picks. Each pass of the run loop pulls visible things through OnNewVisualSensorialInformation
 * and turns them into SensoryInformation. The agent then picks an external action, which is sent
 * out through OnNewExternalActionSelected and rewarded or punished with feedback. Fixed rules
 * handle contouring, delivering, collecting and eating. A movement network picks go_ actions that
 * are added as food and jewels are seen, and a talking network runs a three-step exchange with a
 * nearby creature. Two drives and a goal selection module choose between eating and filling
 * leaflets. The constructor must run first, then Run, which builds the subsystems before it starts
 * the loop thread.
 */
using Clarion;
using Clarion.Framework;
using Clarion.Framework.Core;
using Clarion.Framework.Templates;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WorldServerLibrary.Model;
using System.Timers;

namespace ClarionSimulation {
    /// <summary>
    /// Holds the agent, its networks and rules, and all the world memory that the perception step,
    /// the rule delegates and the run loop read and change on the run thread.
    /// </summary>
    public class ClarionAgent {
        /// <summary>
        /// Indexed by communicationCycles values: slot 0 is sent and expected in the opening
        /// greeting, slot 1 in the message step and slot 2 in the closing greeting. The array size
        /// comes from NUM_OF_CYCLES and there are three initializers, so that enum value must equal
        /// 3 for this to compile.
        /// </summary>
        public string[] communicationMessages = new string[(int)communicationCycles.NUM_OF_CYCLES] { "hello", "carring", "bye" };

        /// <summary>
        /// Dimension and value names of the wall-ahead input pair that is built in the constructor.
        /// </summary>
        private string SENSOR_VISUAL_DIMENSION = "VisualSensor";
        private string DIMENSION_WALL_AHEAD = "WallAhead";

        /// <summary>
        /// Scales distances into activations. A creature 250 away gives a talking input of 0.25,
        /// and a go_ target 200 away gives a distance term of 1 - 0.2 = 0.8 in the movement
        /// feedback.
        /// </summary>
        private double MAXIMUM_DISTANCE = 1000;
        /// <summary>
        /// The collect and eat rules give full support only when the target is strictly closer than
        /// this, measured as Euclidean distance from the creature.
        /// </summary>
        private double COLLECT_DISTANCE = 30;
        /// <summary>
        /// Items with CategoryId 1 at or within this distance set the wall-ahead input, and the
        /// same test picks the candidates for a contour action.
        /// </summary>
        private double CONTOUR_DISTANCE = 20;
        /// <summary>
        /// Delivery support needs the creature to be strictly closer than this to the delivery
        /// spot.
        /// </summary>
        private double DELIVER_DISTANCE = 30;
        /// <summary>
        /// Another category 0 item, other than the agent's own creature by name, at or within this
        /// distance makes creatureNear true and so turns the talking network on.
        /// </summary>
        private double TALK_DISTANCE = 60;

        /// <summary>
        /// Sets the half-saturation meta info of both drives. With fuel 200, 300/200 = 1.5 is not
        /// below 1, so the food drive gets 1, and (200-300)/300 is negative, so the leaflet drive
        /// gets 0. With fuel 600 the food drive gets 0 and the leaflet drive gets 1. At exactly 300
        /// the food drive gets 1 and the leaflet drive gets 0.
        /// </summary>
        private double MINIMUM_FUEL = 300;

        /// <summary>
        /// A thing asked for twice in a row whose lastSeen is more than this many cycles old is
        /// dropped from memory.
        /// </summary>
        private int CYCLES_TOLERANCE = 5;
        /// <summary>
        /// Failed listens that find noise or silence count up to this value. With 1, the first
        /// failure raises listeningAttempts to 1, and the second resets it to 0 and clears
        /// justTalked.
        /// </summary>
        private int LISTENING_THRESHOLD = 1;
        /// <summary>
        /// Wrong messages heard in a row are counted up to this value. With 1, the second wrong
        /// message in a row may move currentCycle back to the step the heard message belongs to.
        /// </summary>
        private int WRONG_MESSAGE_THRESHOLD = 1;
        /// <summary>
        /// Goal labels. The deficit delegate and the run loop match the current goal against these
        /// strings.
        /// </summary>
        private string EAT_FOOD = "eatFood";
        private string FULFILL_LEAFLET = "fulfillLeaflet";
        

        /// <summary>
        /// Created once in the constructor and started by Run. RunThread is the body of its loop.
        /// </summary>
        private Thread runThread;
        private Agent CurrentAgent;

        /// <summary>
        /// The loop runs while the cycle counter differs from this value. The counter starts at 0
        /// and goes up by 1, so -1 never matches and the loop runs until the thread is aborted.
        /// </summary>
        public double MaxNumberOfCognitiveCycles = -1;
        /// <summary>
        /// Counts loop passes. Things are stamped with it as lastSeen, and stale checks compare
        /// against it.
        /// </summary>
        private double CurrentCognitiveCycle = 0;
        /// <summary>
        /// Milliseconds to sleep after each cycle. 0 or less means no pause.
        /// </summary>
        public int TimeBetweenCognitiveCycles = 0;

        /// <summary>
        /// Set again on every perception from the first Creature in the input. The rule delegates
        /// use it for distances during the same cycle.
        /// </summary>
        private Creature currentCreature = null;
        /// <summary>
        /// Taken from the first CategoryId 4 item on the first perception. Its X1 and Y1 are then
        /// set to 30 and kept for good.
        /// </summary>
        private Thing deliverySpot = null;
        /// <summary>
        /// Recomputed on every perception by CheckCompleteLeaflet. It is non-null only when some
        /// visible leaflet is covered by the collected jewels.
        /// </summary>
        private Leaflet completedLeaflet = null;
        
        /// <summary>
        /// Goals the goal selection module can set. They are also inputs of the movement network.
        /// </summary>
        private GoalChunk eatFood = null;
        private GoalChunk fulfillLeaflet = null;

        /// <summary>
        /// Bottom-level network that picks rotate and go_ actions. Its outputs grow and shrink as
        /// things are seen and removed, and every change is made between a Retract and a Commit.
        /// </summary>
        private SimplifiedQBPNetwork movementNet;
        /// <summary>
        /// Network that picks talk and listen actions while another creature is near and the
        /// exchange is not done.
        /// </summary>
        private SimplifiedQBPNetwork talkingNet;

        /// <summary>
        /// Communication flags fed to the talking network as MIN or MAX activations. justTalked and
        /// justListened record which half of the current step is done. The two justListened* flags
        /// record whether the last failed listen heard several speakers or nobody.
        /// </summary>
        bool justTalked = false;
        bool justListened = false;
        bool justListenedNoise = false;
        bool justListenedNothing = false;
        /// <summary>
        /// The two eligibility checkers use these as exact complements, so at any moment exactly
        /// one of the talking and movement networks can take part.
        /// </summary>
        bool creatureNear = false;
        bool communicationDone = false;
        /// <summary>
        /// Counters for the exchange. All of them are reset to 0 while no creature is near.
        /// </summary>
        int communicationAttempts = 0;
        int listeningAttempts = 0;
        int listenedWrongMessage = 0;

        /// <summary>
        /// Fixed inputs of the movement network, built once in the constructor and given fresh
        /// activations on each perception.
        /// </summary>
        DimensionValuePair InputWallAhead;
        DimensionValuePair leafletCompletion;
        DimensionValuePair pos_x;
        DimensionValuePair pos_y;
        DimensionValuePair missing_red;
        DimensionValuePair missing_green;
        DimensionValuePair missing_blue;
        DimensionValuePair missing_yellow;
        DimensionValuePair missing_magenta;
        DimensionValuePair missing_white;

        /// <summary>
        /// Inputs of the talking network, built in SetupTalkingNetwork.
        /// </summary>
        DimensionValuePair hasTalkedBefore;
        DimensionValuePair hasListenedBefore;
        DimensionValuePair hasListenedNoise;
        DimensionValuePair hasListenedNothing;
        DimensionValuePair commOpenGreeting;
        DimensionValuePair commMessage;
        DimensionValuePair commCloseGreeting;
        /// <summary>
        /// Maps a creature name to its "creature" pair. A pair is made the first time a name is
        /// seen and is added to the talking network inputs at that moment.
        /// </summary>
        Hashtable creatures = null;

        /// <summary>
        /// Current step of the exchange. It moves up with ++ when a step completes and can be set
        /// back when wrong messages repeat.
        /// </summary>
        communicationCycles currentCycle;
        
        
        /// <summary>
        /// jewels and foods hold the things the agent remembers, each with a lastSeen stamp.
        /// collectedJewels holds the jewels picked up and not yet delivered. leaflets is rebuilt on
        /// each perception.
        /// </summary>
        List<Thing> jewels;
        List<Thing> foods;
        List<Thing> collectedJewels;
        List<Leaflet> leaflets;

        /// <summary>
        /// One slot per jewelColors value. jewelsNeeded holds the count summed over visible
        /// leaflets, and jewelsActivation holds the missing_* input values derived from it.
        /// </summary>
        int[] jewelsNeeded;
        double[] jewelsActivation;

        /// <summary>
        /// Action chunks built once in the constructor. Each carries a "type" pair that the run
        /// loop parses into ClarionAgentActionType.
        /// </summary>
        ExternalActionChunk OutputRotateClockwise;
        ExternalActionChunk outputDeliverLeaflet;
        ExternalActionChunk outputContourObstacle;

        /// <summary>
        /// Called once per cycle to get the visible things. Run starts the loop only when this has
        /// a handler.
        /// </summary>
        public event InputVisualSensorialInformationEventHandler OnNewVisualSensorialInformation;
        /// <summary>
        /// Called with the action type, a target thing and a message. For LISTEN, its returned
        /// string is parsed as what was heard.
        /// </summary>
        public event OutputActionChunkEventHandler OnNewExternalActionSelected;


        /// <summary>
        /// Makes the agent, the fixed input pairs and the rotate, deliver and contour chunks, and
        /// creates the loop thread without starting it.
        /// </summary>
        public ClarionAgent() {
            Clarion.World.LoggingLevel = System.Diagnostics.TraceLevel.Verbose;
            CurrentAgent = Clarion.World.NewAgent("Current Agent");
            
            // These pairs are created once. Later perceptions only assign them activations, so the
            // networks that take them as inputs keep seeing the same objects.
            InputWallAhead = Clarion.World.NewDimensionValuePair(SENSOR_VISUAL_DIMENSION, DIMENSION_WALL_AHEAD);
            leafletCompletion = Clarion.World.NewDimensionValuePair("leaflet", "completion");
            pos_x = Clarion.World.NewDimensionValuePair("creature", "x");
            pos_y = Clarion.World.NewDimensionValuePair("creature", "y");
            missing_red = Clarion.World.NewDimensionValuePair("missing", "red");
            missing_green = Clarion.World.NewDimensionValuePair("missing", "green");
            missing_blue = Clarion.World.NewDimensionValuePair("missing", "blue");
            missing_yellow = Clarion.World.NewDimensionValuePair("missing", "yellow");
            missing_magenta = Clarion.World.NewDimensionValuePair("missing", "magenta");
            missing_white = Clarion.World.NewDimensionValuePair("missing", "white");
                                          

            OutputRotateClockwise = Clarion.World.NewExternalActionChunk(ClarionAgentActionType.ROTATE_CLOCKWISE.ToString());
            OutputRotateClockwise.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.ROTATE_CLOCKWISE.ToString()));

            outputDeliverLeaflet = Clarion.World.NewExternalActionChunk(ClarionAgentActionType.DELIVER_LEAFLET.ToString());
            outputDeliverLeaflet.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.DELIVER_LEAFLET.ToString()));

            outputContourObstacle = Clarion.World.NewExternalActionChunk(ClarionAgentActionType.CONTOUR_OBSTACLE.ToString());
            outputContourObstacle.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.CONTOUR_OBSTACLE.ToString()));


            // The thread is only created here. Run is what starts it.
            runThread = new Thread(RunThread);
            Console.WriteLine("Agent started");
       
        }
	

        /// <summary>
        /// Builds the subsystems and starts the loop, but only if the thread is not running and a
        /// visual handler is attached. Without a handler the subsystems are still built, but the
        /// loop never starts.
        /// </summary>
        public void Run() {
            Console.WriteLine("Running ...");
            if (runThread != null && !runThread.IsAlive) {
                SetupAgentInfraStructure();
                if (OnNewVisualSensorialInformation != null) {
                    runThread.Start(null);
                }
            }
        }

        /// <summary>
        /// Stops the loop thread if it is running. With deleteAgent true it also calls Die on the
        /// agent.
        /// </summary>
        public void Abort(bool deleteAgent) {
            Console.WriteLine("Aborting ...");
            if (runThread != null && runThread.IsAlive) {
                runThread.Abort();
            }

            if (CurrentAgent != null) {
                if (deleteAgent) {
                    CurrentAgent.Die();
                }
            }
        }

        /// <summary>
        /// Clears the world memory and then builds the action-centred setup before the talking
        /// network. Both must exist before the first perception, which changes their outputs and
        /// inputs.
        /// </summary>
        private void SetupAgentInfraStructure() {
            jewels = new List<Thing>();
            foods = new List<Thing>();
            creatures = new Hashtable();
            collectedJewels = new List<Thing> ();
            // There is one slot per jewelColors value, and the code indexes these arrays by
            // casting the enum, so the colours must keep their order.
            jewelsNeeded = new int[(int)jewelColors.NUM_OF_COLORS];
            jewelsActivation = new double[(int)jewelColors.NUM_OF_COLORS];

            SetupACS();

            SetupTalkingNetwork();
           
        }

        /// <summary>
        /// Builds the talking network. It has seven fixed inputs, three talk actions carrying the
        /// three messages, and three listen actions that differ only in label. Creature inputs are
        /// added later, as names appear in perception.
        /// </summary>
        private void SetupTalkingNetwork(){
            hasTalkedBefore = Clarion.World.NewDimensionValuePair("lastOperation", "talked");
            hasListenedBefore = Clarion.World.NewDimensionValuePair("lastOperation", "listened");
            hasListenedNoise = Clarion.World.NewDimensionValuePair("lastListening", "noise");
            hasListenedNothing = Clarion.World.NewDimensionValuePair("lastListening", "nothing");

            commOpenGreeting = Clarion.World.NewDimensionValuePair("currentCommCycle", "openGreeting");
            commMessage = Clarion.World.NewDimensionValuePair("currentCommCycle", "message");
            commCloseGreeting = Clarion.World.NewDimensionValuePair("currentCommCycle", "closeGreeting");

            ExternalActionChunk say_hello = Clarion.World.NewExternalActionChunk("say_hello");
            say_hello.Add(Clarion.World.NewDimensionValuePair("message", communicationMessages[0]));
            say_hello.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.TALK.ToString()));

            ExternalActionChunk say_bye = Clarion.World.NewExternalActionChunk("say_bye");
            say_bye.Add(Clarion.World.NewDimensionValuePair("message", communicationMessages[2]));
            say_bye.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.TALK.ToString()));

            ExternalActionChunk say_message = Clarion.World.NewExternalActionChunk("say_message");
            say_message.Add(Clarion.World.NewDimensionValuePair("message", communicationMessages[1]));
            say_message.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.TALK.ToString()));

            ExternalActionChunk listen_1 = Clarion.World.NewExternalActionChunk("listen_1");
            listen_1.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.LISTEN.ToString()));

            ExternalActionChunk listen_2 = Clarion.World.NewExternalActionChunk("listen_2");
            listen_2.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.LISTEN.ToString()));

             ExternalActionChunk listen_3 = Clarion.World.NewExternalActionChunk("listen_3");
            listen_3.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.LISTEN.ToString()));

            // The eligibility delegate lets this network take part only while creatureNear is true
            // and communicationDone is false.
            talkingNet = AgentInitializer.InitializeImplicitDecisionNetwork<SimplifiedQBPNetwork>(CurrentAgent, SimplifiedQBPNetwork.Factory, new object[]{ new EligibilityChecker(CustomEligibilityCheckerCommNetwork) });

            talkingNet.Input.Add(commOpenGreeting, 0);
            talkingNet.Input.Add(commMessage, 0);
            talkingNet.Input.Add(commCloseGreeting, 0);
            talkingNet.Input.Add(hasTalkedBefore, 0);
            talkingNet.Input.Add(hasListenedBefore, 0);
            talkingNet.Input.Add(hasListenedNoise, 0);
            talkingNet.Input.Add(hasListenedNothing, 0);
            talkingNet.Output.Add(say_hello, 0);
            talkingNet.Output.Add(say_bye, 0);
            talkingNet.Output.Add(say_message, 0);
            talkingNet.Output.Add(listen_1, 0);
            talkingNet.Output.Add(listen_2, 0);
            talkingNet.Output.Add(listen_3, 0);

            // A learning rate of 1 lets each ReceiveFeedback call from the TALK and LISTEN
            // branches fully reshape the network's choices.
            talkingNet.Parameters.LEARNING_RATE = 1;

            CurrentAgent.Commit(talkingNet);

            // Each setup starts the exchange at the opening greeting.
            currentCycle = communicationCycles.OPEN_GREETING;
        }

        /// <summary>
        /// Sets up the fixed contour and deliver rules, the level selection settings, the food and
        /// leaflet drives with goal selection, and the movement network with its first rotate
        /// output.
        /// </summary>
        private void SetupACS() {


             /****************** CONTOUR OBSTACLE **************************/
            SupportCalculator contourObstacleSC = new SupportCalculator(FixedRuleDelegateToContourObstacle);
            // Support for this rule comes from FixedRuleDelegateToContourObstacle, which reads the
            // wall-ahead input.
            FixedRule contourObstacleRule = AgentInitializer.InitializeActionRule<FixedRule>(CurrentAgent, FixedRule.Factory, outputContourObstacle, contourObstacleSC);
            CurrentAgent.Commit(contourObstacleRule);

            
            // Support comes from fixedRuleDelegateToDeliverLeaflet, which needs both closeness to
            // the delivery spot and a completed leaflet.
            SupportCalculator deliverLeafletSC = new SupportCalculator(fixedRuleDelegateToDeliverLeaflet);
            FixedRule deliverLeafletRule = AgentInitializer.InitializeActionRule<FixedRule>(CurrentAgent, FixedRule.Factory, outputDeliverLeaflet, deliverLeafletSC);
            CurrentAgent.Commit(deliverLeafletRule);



            // Stochastic level selection with the fixed option reads the four measures below.
            // Fixed rules get 1 and the IRL, bottom-level and RER measures get 0.
            CurrentAgent.ACS.Parameters.LEVEL_SELECTION_METHOD = ActionCenteredSubsystem.LevelSelectionMethods.STOCHASTIC;
            CurrentAgent.ACS.Parameters.LEVEL_SELECTION_OPTION
                = ActionCenteredSubsystem.LevelSelectionOptions.FIXED;

            CurrentAgent.ACS.Parameters.FIXED_FR_LEVEL_SELECTION_MEASURE = 1;
            CurrentAgent.ACS.Parameters.FIXED_IRL_LEVEL_SELECTION_MEASURE = 0;
            CurrentAgent.ACS.Parameters.FIXED_BL_LEVEL_SELECTION_MEASURE = 0;
            CurrentAgent.ACS.Parameters.FIXED_RER_LEVEL_SELECTION_MEASURE = 0;
           


            /****************** SETUP DRIVES **************************/
            eatFood = Clarion.World.NewGoalChunk(EAT_FOOD);
            fulfillLeaflet = Clarion.World.NewGoalChunk(FULFILL_LEAFLET);

            // Each chunk sets one goal when the goal selection network picks it.
            GoalStructureUpdateActionChunk eatFoodGoalActionChunk = Clarion.World.NewGoalStructureUpdateActionChunk();
            GoalStructureUpdateActionChunk fulfillLeafletGoalActionChunk = Clarion.World.NewGoalStructureUpdateActionChunk();
            eatFoodGoalActionChunk.Add(GoalStructure.RecognizedActions.SET, eatFood);
            fulfillLeafletGoalActionChunk.Add(GoalStructure.RecognizedActions.SET, fulfillLeaflet);


            // Both drives share one deficit delegate, which tells them apart by their runtime
            // type.
            DeficitChangeProcessor deficitChangeDelegate = new DeficitChangeProcessor(EatFoodAndFulFillLeafletDrives_DeficitChange);
            // Each drive is given 0.5 and the shared delegate, then gets a DriveEquation component
            // before it is committed.
            FoodDrive eatFoodDrive = AgentInitializer.InitializeDrive<FoodDrive>(CurrentAgent, FoodDrive.Factory, 0.5, deficitChangeDelegate);
            DriveEquation eatFoodDriveEquation = AgentInitializer.InitializeDriveComponent<DriveEquation>(eatFoodDrive, DriveEquation.Factory);
            eatFoodDrive.Commit(eatFoodDriveEquation);

            RecognitionAchievementDrive fulfillLeafletDrive = AgentInitializer.InitializeDrive<RecognitionAchievementDrive>(CurrentAgent, RecognitionAchievementDrive.Factory, 0.5, deficitChangeDelegate);
            DriveEquation fulfillLeafletDriveEquation = AgentInitializer.InitializeDriveComponent<DriveEquation>(fulfillLeafletDrive, DriveEquation.Factory);
            fulfillLeafletDrive.Commit(fulfillLeafletDriveEquation);


            CurrentAgent.Commit(eatFoodDrive);
            CurrentAgent.Commit(fulfillLeafletDrive);

            // The goal network takes the two drive strengths as inputs and outputs the two SET
            // chunks. A relevance of 1.0 links each goal only to its own drive.
            GoalSelectionModule goalSelectionModule = AgentInitializer.InitializeMetaCognitiveModule<GoalSelectionModule>(CurrentAgent, GoalSelectionModule.Factory);
            GoalSelectionEquation decisionNetwork = AgentInitializer.InitializeMetaCognitiveDecisionNetwork<GoalSelectionEquation>(goalSelectionModule, GoalSelectionEquation.Factory);

            decisionNetwork.Input.Add(eatFoodDrive.GetDriveStrength(), 0);
            decisionNetwork.Input.Add(fulfillLeafletDrive.GetDriveStrength(), 0);
            decisionNetwork.Output.Add(eatFoodGoalActionChunk, 0);
            decisionNetwork.Output.Add(fulfillLeafletGoalActionChunk, 0);

            decisionNetwork.SetRelevance(eatFoodGoalActionChunk, eatFoodDrive, 1.0);
            decisionNetwork.SetRelevance(fulfillLeafletGoalActionChunk, fulfillLeafletDrive, 1.0);



            goalSelectionModule.Commit(decisionNetwork);
            
            CurrentAgent.Commit(goalSelectionModule);
         

            // Keeps a single current goal. The deficit delegate and the movement feedback in the
            // run loop both read it from CurrentAgent.CurrentGoal.
            CurrentAgent.MS.Parameters.CURRENT_GOAL_ACTIVATION_OPTION = MotivationalSubsystem.CurrentGoalActivationOptions.OnlyChoseOne;


            // The eligibility delegate turns this network off while a creature is near and the
            // exchange is not done.
            movementNet = AgentInitializer.InitializeImplicitDecisionNetwork<SimplifiedQBPNetwork>(CurrentAgent, SimplifiedQBPNetwork.Factory, new object[]{ new EligibilityChecker(CustomEligibilityCheckerMovementNetwork) });
            
            
            movementNet.Input.Add(eatFood, 0);
            movementNet.Input.Add(fulfillLeaflet, 0);
            movementNet.Input.Add(InputWallAhead, 0);
            movementNet.Input.Add(leafletCompletion, 0);
            movementNet.Input.Add(pos_x, 0);
            movementNet.Input.Add(pos_y, 0);
            movementNet.Input.Add(missing_red, 0);
            movementNet.Input.Add(missing_green, 0);
            movementNet.Input.Add(missing_blue, 0);
            movementNet.Input.Add(missing_yellow, 0);
            movementNet.Input.Add(missing_magenta, 0);
            movementNet.Input.Add(missing_white, 0);
            // Rotate is the only output at start. Go_ outputs are added by the perception step and
            // by the rule-creation methods.
            movementNet.Output.Add(OutputRotateClockwise, 0);

            movementNet.Parameters.LEARNING_RATE = 1;
            

            CurrentAgent.Commit(movementNet);

            /********** Configure ActionRule Parameters here *****************************/
            RefineableActionRule.GlobalParameters.SPECIALIZATION_THRESHOLD_1 = -0.6;
            // These global refinement settings are set after all networks and rules are committed.
            RefineableActionRule.GlobalParameters.GENERALIZATION_THRESHOLD_1 = -0.1;
            RefineableActionRule.GlobalParameters.INFORMATION_GAIN_OPTION = Clarion.Framework.Core.Rule.IGOptions.DivideByNumberOfDimensions;
        }

        /// <summary>
        /// Turns one list of visible things into the agent's SensoryInformation and updates memory.
        /// It finds the delivery spot once, records food and jewels and re-adds any that moved,
        /// rebuilds leaflets and jewel needs, adds creature inputs, and writes every input and the
        /// two drive half-saturation values. The First calls need at least one Creature in the
        /// input and, on the first call, a CategoryId 4 item.
        /// </summary>
        private SensoryInformation MakePerceptionFromSensorialInput(IList<Thing> sensorialInformation) {
            ExternalActionChunk go_deliverySpot;
            if(deliverySpot == null) {
                deliverySpot = sensorialInformation.First(item => item.CategoryId == 4);
                // The spot's coordinates are replaced by (30, 30), so the go chunk and the
                // delivery distance test both use that point.
                deliverySpot.X1 = 30;
                deliverySpot.Y1 = 30;
                go_deliverySpot = Clarion.World.NewExternalActionChunk("go_deliverySpot");
                go_deliverySpot.Add(Clarion.World.NewDimensionValuePair("x", deliverySpot.X1));
                go_deliverySpot.Add(Clarion.World.NewDimensionValuePair("y", deliverySpot.Y1));
                go_deliverySpot.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.GO_POSITION.ToString()));
                // Outputs are changed only while the network is retracted, and it is committed
                // again afterwards.
                CurrentAgent.Retract(movementNet, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
                movementNet.Output.Add(go_deliverySpot, 0);
                CurrentAgent.Commit(movementNet);
                Console.WriteLine(">>>> Added delivery spot ({0}, {1}) into the agent", deliverySpot.X1, deliverySpot.Y1);
            }

            currentCreature = (Creature) sensorialInformation.First(item => item is Creature);
            SensoryInformation sensoryInformation = Clarion.World.NewSensoryInformation(CurrentAgent);

            // The same filter is used again in the contour branch of the run loop, so a wall-ahead
            // value of MAX there means at least one matching item exists.
            bool WallAhead = (sensorialInformation.Where(item => item.CategoryId == 1
               && item.DistanceToCreature <= CONTOUR_DISTANCE )).Any();
            double inputWallValue = WallAhead ? CurrentAgent.Parameters.MAX_ACTIVATION
                : CurrentAgent.Parameters.MIN_ACTIVATION;


            // Leaving talking range resets the whole exchange, so the next encounter starts again
            // at the opening greeting.
            creatureNear = sensorialInformation.Where(item => item.CategoryId == 0 && item.Name != currentCreature.Name && item.DistanceToCreature <= TALK_DISTANCE).Any();
            if(!creatureNear) {
                communicationDone = false;
                currentCycle = communicationCycles.OPEN_GREETING;
                communicationAttempts = 0;
                listeningAttempts = 0;
                listenedWrongMessage = 0;
            }

           
            // Items with CategoryId 2, 22 or 21 go into foods. A new name is stored and gets
            // rules. A known name only gets its lastSeen updated, unless its position changed. In
            // that case it is removed with its chunks and added again, so the chunks carry the new
            // coordinates.
            foreach(Thing visualizedItem in sensorialInformation.Where(item => item.CategoryId == 2 || 
                                                                            item.CategoryId == 22 || 
                                                                            item.CategoryId == 21)) {
                Thing foodlistItem = foods.Find(item => item.Name == visualizedItem.Name);
                if(foodlistItem == null) {
                    visualizedItem.lastSeen = CurrentCognitiveCycle;
                    foods.Add(visualizedItem);
                    CreateRulesForFood(visualizedItem);
                }
                else {
                    foodlistItem.lastSeen = CurrentCognitiveCycle;

                    if(foodlistItem.X1 != visualizedItem.X1 || foodlistItem.Y1 != visualizedItem.Y1) {
                        // The removal path for food only drops it from foods.
                        removeCollectedOrEaten(visualizedItem.Name);
                        Thread.Sleep(100);
                        foods.Add(visualizedItem);
                        CreateRulesForFood(visualizedItem);
                    }
                }
            }

            // Jewels follow the same path as food. A jewel that stays in place but changes colour
            // has only the stored Material.Color updated in place.
            foreach (Thing visualizedItem in sensorialInformation.Where(item => item.CategoryId == 3)) {
                Thing jewellistItem = jewels.Find(item => item.Name == visualizedItem.Name);
                if(jewellistItem == null) {
                    visualizedItem.lastSeen = CurrentCognitiveCycle;
                    jewels.Add(visualizedItem);
                    CreateRulesForJewel(visualizedItem);
                }
                else {
                    jewellistItem.lastSeen = CurrentCognitiveCycle;
                    if(jewellistItem.X1 != visualizedItem.X1 || jewellistItem.Y1 != visualizedItem.Y1) {
                        // A jewel that moved is dropped before it is re-added at its new
                        // position.
                        removeCollectedOrEaten(visualizedItem.Name);
                        Thread.Sleep(100);
                        jewels.Add(visualizedItem);
                        CreateRulesForJewel(visualizedItem);
                    }
                    else if(jewellistItem.Material.Color != visualizedItem.Material.Color) {
                        jewellistItem.Material.Color = visualizedItem.Material.Color;
                    }
                }
            }

            // Leaflets are taken anew from each perception, from CategoryId 5555 items cast to
            // Leaflet. A repeated ID is kept only once.
            leaflets = new List<Leaflet>();
            foreach(Leaflet newLeaflet in sensorialInformation.Where(item => item.CategoryId == 5555)) {
                if(leaflets.Find(item => item.ID == newLeaflet.ID) == null) {
                    leaflets.Add(newLeaflet);
                }
            }
            // This also fills jewelsNeeded and jewelsActivation, so it must run before the
            // missing_* inputs are written below.
            completedLeaflet = CheckCompleteLeaflet();

            // Every CategoryId 0 item gets an input equal to its distance divided by
            // MAXIMUM_DISTANCE, so 120 gives 0.12. A name seen for the first time first gets its
            // own pair in the talking network.
            foreach (Thing visualizedItem in sensorialInformation.Where(item => item.CategoryId == 0)) {
                if(!creatures.ContainsKey( visualizedItem.Name)) {
                    DimensionValuePair dimension = Clarion.World.NewDimensionValuePair("creature", visualizedItem.Name);
                    creatures.Add(visualizedItem.Name, dimension);
					
                    CurrentAgent.Retract(talkingNet, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
                    talkingNet.Input.Add(dimension, 0);
                    CurrentAgent.Commit(talkingNet);
                }
                sensoryInformation.Add((DimensionValuePair)creatures[visualizedItem.Name], visualizedItem.DistanceToCreature / MAXIMUM_DISTANCE);
            }

            // Each flag maps to MAX when set and to MIN when clear.
            sensoryInformation.Add(hasTalkedBefore, !justTalked ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);
            sensoryInformation.Add(hasListenedBefore, !justListened ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);
            sensoryInformation.Add(hasListenedNoise, !justListenedNoise ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);
            sensoryInformation.Add(hasListenedNothing, !justListenedNothing ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);

            // Only the input for currentCycle gets MAX. The other two step inputs get MIN.
            sensoryInformation.Add(commOpenGreeting, currentCycle != communicationCycles.OPEN_GREETING ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);
            sensoryInformation.Add(commMessage, currentCycle != communicationCycles.MESSAGE ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);
            sensoryInformation.Add(commCloseGreeting, currentCycle != communicationCycles.CLOSE_GREETING ? CurrentAgent.Parameters.MIN_ACTIVATION
                : CurrentAgent.Parameters.MAX_ACTIVATION);

            sensoryInformation.Add(InputWallAhead, inputWallValue);
            sensoryInformation.Add(leafletCompletion, completedLeaflet != null ? CurrentAgent.Parameters.MAX_ACTIVATION : CurrentAgent.Parameters.MIN_ACTIVATION);
            // Position inputs are X1 over 800 and Y1 over 600, so X1 400 gives 0.5 and Y1 150
            // gives 0.25.
            sensoryInformation.Add(pos_x, currentCreature.X1 / 800);
            sensoryInformation.Add(pos_y, currentCreature.Y1 / 600);
            sensoryInformation.Add(missing_red, jewelsActivation[(int)jewelColors.red] );
            sensoryInformation.Add(missing_green, jewelsActivation[(int)jewelColors.green]  );
            sensoryInformation.Add(missing_blue, jewelsActivation[(int)jewelColors.blue]  );
            sensoryInformation.Add(missing_yellow, jewelsActivation[(int)jewelColors.yellow]  );
            sensoryInformation.Add(missing_magenta, jewelsActivation[(int)jewelColors.magenta]  );
            sensoryInformation.Add(missing_white, jewelsActivation[(int)jewelColors.white]  );

            // The food drive gets 1 while fuel is at or below MINIMUM_FUEL and 0 above it.
            sensoryInformation[typeof(FoodDrive), Drive.MetaInfoReservations.HalfSaturation] = MINIMUM_FUEL / currentCreature.Fuel < 1 ? 0 : 1;

            // The leaflet drive gets 1 only while fuel is strictly above MINIMUM_FUEL.
            sensoryInformation[typeof(RecognitionAchievementDrive), Drive.MetaInfoReservations.HalfSaturation] =  ((currentCreature.Fuel - MINIMUM_FUEL) / MINIMUM_FUEL) > 0 ? 1 : 0;

            return sensoryInformation;
        }

        /// <summary>
        /// Works out, from the current leaflets and collectedJewels, the per-colour need and
        /// activation and the first leaflet found complete. Each leaflet is checked against all
        /// collected jewels on its own, so the same jewels can make several leaflets count as
        /// complete. Only the first complete one in list order is returned.
        /// </summary>
        private Leaflet CheckCompleteLeaflet() {
            Leaflet completedLeaflet = null;

            // The need is summed again from zero on every call.
            for(int i = 0; i < jewelsNeeded.Length; i++) {
                jewelsNeeded[i] = 0;
            }

            foreach(Leaflet leaflet in leaflets) {
                bool completed = true;
                foreach(LeafletItem jewelColor in leaflet.items) {
                    // The need for each color is summed over every visible leaflet, so two
                    // leaflets asking for 1 red each give jewelsNeeded[red] = 2. A color string
                    // that is not a jewelColors name makes Enum.Parse throw and stops the
                    // cognitive cycle.
                    jewelsNeeded[(int)System.Enum.Parse(typeof(jewelColors), jewelColor.color, true)] += jewelColor.desiredQuantity;
                    // A leaflet is complete only if, for every item, the jewels collected in that
                    // exact colour string are at least the desired quantity.
                    if (jewelColor.desiredQuantity > collectedJewels.FindAll(item => item.Material.Color == jewelColor.color).Count) {
                        completed = false;
                    }
                }
                if(completed && completedLeaflet == null) {
                    completedLeaflet = leaflet;
                    Console.WriteLine("Leaflet {0} is now completed !", leaflet.ID);
                }
            }

            for(int i = 0; i < jewelsActivation.Length; i++) {
                // This matches collected jewels by the enum name of index i, such as "red". A
                // jewel color string that differs only in case from that name will not be counted
                // here, although Enum.Parse below ignores case.
                int currentNumberOfCollectedJewels = collectedJewels.FindAll(item => item.Material.Color == System.Enum.GetName(typeof(jewelColors), i) ).Count;
                // A need of zero is caught here before the division below. Meeting the need
                // exactly also gives 0. With 1 needed and 2 collected, the formula below gives 1 -
                // 2.1 = -1.1.
                if(jewelsNeeded[i] == 0 || jewelsNeeded[i] == currentNumberOfCollectedJewels) {
                    jewelsActivation[i] = 0;
                }
                else {
                    // The activation is one minus the ratio of collected to needed plus a small
                    // term. With 2 needed and 0 collected it is 1 - 0.05 = 0.95. With 2 needed and
                    // 1 collected it is 1 - 0.55 = 0.45. It becomes exactly 0 only when the
                    // collected count equals the need or nothing is needed.
                    jewelsActivation[i] = 1 - (currentNumberOfCollectedJewels / (double)jewelsNeeded[i] + (0.1/jewelsNeeded[i]) );
                }
            }

            return completedLeaflet;
        }

        /// <summary>
        /// Adds a go_ and an eat_ chunk for one food. Both hold the food name and the X1 and Y1 it
        /// had when seen. The eat chunk becomes a fixed rule supported by
        /// FixedRuleDelegateToCollectOrEat, and the go chunk becomes a movement network output.
        /// removeCollectedOrEaten and the support delegate find these chunks again by their labels
        /// "go_" and "eat_" plus the name.
        /// </summary>
        private void CreateRulesForFood(Thing whichFood) {
            DimensionValuePair dimensionFood = Clarion.World.NewDimensionValuePair("food", whichFood.Name);
            DimensionValuePair dimensionX = Clarion.World.NewDimensionValuePair("x", whichFood.X1);
            DimensionValuePair dimensionY = Clarion.World.NewDimensionValuePair("y", whichFood.Y1);

            ExternalActionChunk go_whichFood = Clarion.World.NewExternalActionChunk("go_" + whichFood.Name);
            go_whichFood.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.GO_POSITION.ToString()));
            go_whichFood.Add(dimensionFood);
            go_whichFood.Add(dimensionX);
            go_whichFood.Add(dimensionY);


            ExternalActionChunk eat_whichFood = Clarion.World.NewExternalActionChunk("eat_" + whichFood.Name);
            eat_whichFood.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.EAT_FOOD.ToString()));
            eat_whichFood.Add(dimensionFood);
            eat_whichFood.Add(dimensionX);
            eat_whichFood.Add(dimensionY);

            SupportCalculator eatFoodSC = new SupportCalculator(FixedRuleDelegateToCollectOrEat);
            FixedRule eatFoodRule = AgentInitializer.InitializeActionRule<FixedRule>(CurrentAgent, FixedRule.Factory, eat_whichFood, eatFoodSC);
            CurrentAgent.Commit(eatFoodRule);
            CurrentAgent.Retract(movementNet, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
            movementNet.Output.Add(go_whichFood, 0);
            CurrentAgent.Commit(movementNet);
            Console.WriteLine(">>>> Added food {0} into the agent", whichFood.Name);
        }

        /// <summary>
        /// Does the same as CreateRulesForFood, with a collect_ chunk for the fixed rule. The go
        /// chunk also carries a "color" pair, which the run loop uses to look up the need for that
        /// colour.
        /// </summary>
        private void CreateRulesForJewel(Thing whichJewel) {
            DimensionValuePair dimensionJewel = Clarion.World.NewDimensionValuePair("jewel",whichJewel.Name);
            DimensionValuePair dimensionX = Clarion.World.NewDimensionValuePair("x", whichJewel.X1);
            DimensionValuePair dimensionY = Clarion.World.NewDimensionValuePair("y", whichJewel.Y1);

            ExternalActionChunk go_whichJewel = Clarion.World.NewExternalActionChunk("go_" + whichJewel.Name);
            go_whichJewel.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.GO_POSITION.ToString()));
            go_whichJewel.Add(dimensionJewel);
            go_whichJewel.Add(Clarion.World.NewDimensionValuePair("color", whichJewel.Material.Color));
            go_whichJewel.Add(dimensionX);
            go_whichJewel.Add(dimensionY);

            ExternalActionChunk collect_whichJewel = Clarion.World.NewExternalActionChunk("collect_" + whichJewel.Name);
            collect_whichJewel.Add(Clarion.World.NewDimensionValuePair("type", ClarionAgentActionType.COLLECT_JEWEL.ToString()));
            collect_whichJewel.Add(dimensionJewel);
            collect_whichJewel.Add(dimensionX);
            collect_whichJewel.Add(dimensionY);

            SupportCalculator collectJewelSC = new SupportCalculator(FixedRuleDelegateToCollectOrEat);
            FixedRule collectRule = AgentInitializer.InitializeActionRule<FixedRule>(CurrentAgent, FixedRule.Factory, collect_whichJewel, collectJewelSC);
            CurrentAgent.Commit(collectRule);
            CurrentAgent.Retract(movementNet, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
            movementNet.Output.Add(go_whichJewel, 0);
            CurrentAgent.Commit(movementNet);
            Console.WriteLine(">>>> Added jewel {0} into the agent", whichJewel.Name);
        }

        /// <summary>
        /// Undoes the rule creation for one thing. It retracts and removes the matching fixed rule,
        /// takes the go_ output out of the movement network, removes both chunks and their pairs
        /// from the world, and drops the thing from jewels or foods. Both chunks must exist in the
        /// world, because the loops over them run without a null check.
        /// </summary>
        private void removeCollectedOrEaten(string whichThing, bool wasCollected = false) {
            string actionPrefix;
            bool isjewel = false;

            IEnumerable<ICommitable> commited = CurrentAgent.GetInternals(Agent.InternalContainers.ACTION_RULES);
            
            // A name containing "Jewel" is handled as a jewel. Any other name is handled as food.
            if(whichThing.IndexOf("Jewel") >= 0) {
                actionPrefix = "collect_";
                isjewel = true;
            }
            else {
                actionPrefix = "eat_";
            }
            
            foreach(ICommitable commit in commited) {
                // A rule matches only when its output label is exactly the prefix plus the thing's
                // name.
                if(commit is FixedRule && ((FixedRule)commit).OutputChunk.LabelAsIComparable.ToString() == actionPrefix + whichThing) {
                    CurrentAgent.Retract(commit, Agent.InternalContainers.ACTION_RULES);
                    CurrentAgent.Remove(commit);
                }
            }

            CurrentAgent.Retract(movementNet, Agent.InternalContainers.IMPLICIT_DECISION_NETWORKS);
            // This variable holds the go_ chunk, and actionChunk further down holds the collect_
            // or eat_ chunk.
            ExternalActionChunk goChunk = (ExternalActionChunk)Clarion.World.GetActionChunk("go_"+whichThing);
            movementNet.Output.Remove(goChunk);
            CurrentAgent.Commit(movementNet);

            foreach(DimensionValuePair dimension in goChunk) {
                Clarion.World.Remove(dimension);
            }

            Clarion.World.Remove(goChunk);

            ExternalActionChunk actionChunk = (ExternalActionChunk)Clarion.World.GetActionChunk(actionPrefix+whichThing);
            
            foreach(DimensionValuePair dimension in actionChunk) {
                Clarion.World.Remove(dimension);
            }

            Clarion.World.Remove(actionChunk);

            
            // For a jewel that the agent collected, removal also records the collection. The
            // stale and moved cases only drop it from jewels.
            if(isjewel) {
                // With wasCollected true, the same Thing object goes into collectedJewels before
                // it leaves jewels. This is how collected jewels reach CheckCompleteLeaflet.
                Thing collected = jewels.Find(item => item.Name == whichThing);
                if(wasCollected)
                    collectedJewels.Add(collected);
                jewels.Remove(collected);
            }
            else {
                Thing eaten = foods.Find(item => item.Name == whichThing);
                foods.Remove(eaten);
            }

            Console.WriteLine(">>>>>>>>>>>>>>>>>>>> Removed thing {0}", whichThing);

        }

        /// <summary>
        /// Scales a drive's deficit on each call. The drive that serves the current goal shrinks by
        /// 0.1% and the other one grows by 0.1%, so 0.5 becomes 0.4995 or 0.5005. With no current
        /// goal, the rate already stored in that drive's parameters is used.
        /// </summary>
        private double EatFoodAndFulFillLeafletDrives_DeficitChange(ActivationCollection currentInput, Drive target) {
            GoalChunk currentGoal = CurrentAgent.CurrentGoal;
            if(currentGoal != null) {
                if((currentGoal.LabelAsIComparable.ToString() == FULFILL_LEAFLET && target is RecognitionAchievementDrive) ||
                (currentGoal.LabelAsIComparable.ToString() == EAT_FOOD && target is FoodDrive)) {
                    target.Parameters.DEFICIT_CHANGE_RATE = 0.999;
                }
                else {
                    target.Parameters.DEFICIT_CHANGE_RATE = 1.001;
                }
            }
            return target.Deficit * target.Parameters.DEFICIT_CHANGE_RATE;
        }


        /// <summary>
        /// Gives full support only when the wall-ahead input is at MAX in the current input.
        /// Otherwise it gives 0.
        /// </summary>
        private double FixedRuleDelegateToContourObstacle(ActivationCollection currentInput, Rule target) {
            double outputValue = 0;

            outputValue = currentInput.Contains(InputWallAhead, CurrentAgent.Parameters.MAX_ACTIVATION) ? 1 : 0;

            Console.WriteLine("Contour: {0}", outputValue);
            return outputValue;
        }

        /// <summary>
        /// Uses the distance from the creature to the fixed delivery spot. A creature at (50, 40)
        /// is sqrt(400 + 100), about 22.4, away, which is under 30, so support is 1 if a leaflet is
        /// complete.
        /// </summary>
        private double fixedRuleDelegateToDeliverLeaflet(ActivationCollection currentInput, Rule target) {
            double distance = double.PositiveInfinity;
            double outputValue = 0;
            
            distance = Math.Sqrt( Math.Pow(currentCreature.X1 - deliverySpot.X1, 2) + Math.Pow(currentCreature.Y1 - deliverySpot.Y1, 2) );
            outputValue = (distance < DELIVER_DISTANCE) && completedLeaflet != null ? 1 : 0;

            
            return outputValue;

        }

        /// <summary>
        /// Shared support for every eat_ and collect_ rule. It reads the target's x and y and its
        /// name from the rule's own output chunk. The name is the label after the first underscore,
        /// so "eat_Food7" gives "Food7". Support is MAX only while that thing is still remembered
        /// and closer than COLLECT_DISTANCE, and 0 for a name containing neither "Jewel" nor
        /// "Food".
        /// </summary>
        private double FixedRuleDelegateToCollectOrEat(ActivationCollection currentInput, Rule target) {
            double distance = double.PositiveInfinity;
            double outputValue = 0;

            ExternalActionChunk outputActionChunk = (ExternalActionChunk)target.OutputChunk;

            double x = Convert.ToDouble(outputActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "x").Value.AsIComparable);
            double y = Convert.ToDouble(outputActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "y").Value.AsIComparable);
            string name = outputActionChunk.LabelAsIComparable.ToString().Substring((outputActionChunk.LabelAsIComparable.ToString().IndexOf("_")+1));
            if ((name.IndexOf("Jewel") >= 0 && jewels.Find(item => item.Name == name) != null)
                || (name.IndexOf("Food") >= 0 && foods.Find(item => item.Name == name) != null))
            {
                // A target at (100, 100) with the creature at (120, 110) is about 22.4 away, which
                // is under 30, so support is MAX.
                distance = Math.Sqrt(Math.Pow((x - currentCreature.X1), 2) + Math.Pow((y - currentCreature.Y1), 2));
                outputValue = (distance < COLLECT_DISTANCE) ? CurrentAgent.Parameters.MAX_ACTIVATION : CurrentAgent.Parameters.MIN_ACTIVATION;
            }
           
            return outputValue;
        }


        /// <summary>
        /// Allows the talking network only while another creature is near and the exchange is not
        /// finished.
        /// </summary>
        private bool CustomEligibilityCheckerCommNetwork(ActivationCollection currentInput, ClarionComponent target) {
            Console.WriteLine("\n\n\n>>>>>>>>>>>>>>>>>CommNetwork - creatureNear: {0}  communicatonDone: {1}", creatureNear, communicationDone);
            return creatureNear && !communicationDone;
        }

        /// <summary>
        /// Exact complement of the talking checker, so movement resumes once no creature is near or
        /// the exchange is done.
        /// </summary>
        private bool CustomEligibilityCheckerMovementNetwork(ActivationCollection currentInput, ClarionComponent target) {
            Console.WriteLine("\n\n\n>>>>>>>>>>>>>>>>>MovementNetwork - creatureNear: {0}  communicatonDone: {1}", creatureNear, communicationDone);
            return !creatureNear || communicationDone;
        }

        /// <summary>
        /// The run loop. Each pass checks the keyboard, perceives, asks the agent for an action,
        /// checks it against the current state, sends it out, gives feedback and counts the cycle.
        /// lastMovementFeedback holds the value of the last accepted go_ move. A new move is
        /// accepted only if it scores higher, and the score drops back to 0 after an eat, collect,
        /// contour, delivery or removal. rotateRequested makes contour calls take turns.
        /// lastRequestedThing is used to spot a target asked for twice in a row.
        /// </summary>
        private void RunThread(object obj) {
            double lastMovementFeedback = 0;
            bool rotateRequested = false;
            Thing lastRequestedThing = null;

            Console.WriteLine ("Starting Cognitive Cycle ... press CTRL-C to finish !");
           
            while (CurrentCognitiveCycle != MaxNumberOfCognitiveCycles){
                

                ConsoleKeyInfo key;
                // Pressing the space bar sends CREATE_THINGS with no thing and no message. Other
                // keys are read and ignored.
                if(Console.KeyAvailable) {
                    key = Console.ReadKey(true);
                    if(key.Key == ConsoleKey.Spacebar) {
                        OnNewExternalActionSelected(ClarionAgentActionType.CREATE_THINGS, null, null);
                    }
                }


                IList<Thing> visualInput = OnNewVisualSensorialInformation();
                SensoryInformation sensoryInformation = MakePerceptionFromSensorialInput(visualInput);

                // The same SensoryInformation is used for Perceive, for choosing the action and
                // for all feedback in this cycle.
                CurrentAgent.Perceive(sensoryInformation);
                

                ExternalActionChunk chosenExternalActionChunk = CurrentAgent.GetChosenExternalAction(sensoryInformation);
                if(chosenExternalActionChunk != ExternalActionChunk.DO_NOTHING) {
                    // Every chunk built by this class has a "type" pair, and its string is parsed,
                    // ignoring case, into ClarionAgentActionType.
                    string requestedActionType = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "type").Value.AsIComparable;
                    Console.WriteLine("\n\nHas choosen {0} action. Label: {1}\n\n", requestedActionType, chosenExternalActionChunk.LabelAsIComparable.ToString());
                    // The goal is read once here, before any feedback, and the GO_POSITION checks
                    // use this value.
                    GoalChunk droveGoal = CurrentAgent.CurrentGoal;
                    ClarionAgentActionType actionType = (ClarionAgentActionType)Enum.Parse(typeof(ClarionAgentActionType), requestedActionType, true);
                    // With no action handler attached, the chosen action is neither sent nor
                    // rewarded.
                    if(OnNewExternalActionSelected != null) {
                        switch (actionType) {
                            case ClarionAgentActionType.GO_POSITION:
                                Thing requestedThing = null;
                                rotateRequested = false;
                                double destinationX = (double)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "x").Value.AsIComparable;
                                double destinationY = (double)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "y").Value.AsIComparable;
                                Console.WriteLine("({0}, {1})", destinationX, destinationY);
                                // The delivery spot is a rewarded target only while a leaflet is
                                // complete. Setting lastMovementFeedback to 1 then blocks other
                                // go_ moves: jewel feedback is at most (0.475 + 1) / 2 and food
                                // feedback is at most 1, and neither can exceed 1, so the block
                                // lasts until something resets the value to 0.
                                if (chosenExternalActionChunk.LabelAsIComparable.ToString() == "go_deliverySpot")
                                {
                                    if(completedLeaflet != null) {
                                        CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MAX_ACTIVATION);
                                        lastMovementFeedback = 1;
                                        requestedThing = deliverySpot;
                                        Console.WriteLine(". Going to delivery spot...");
                                    }
                                    else {
                                        CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                        Console.WriteLine(". Ignoring request to go to delivery spot, since there is no completed leaflet...");
                                    }
                                }
                                else if (chosenExternalActionChunk.LabelAsIComparable.ToString().IndexOf("Jewel") >= 0){
                                    // Jewel moves are accepted when the goal is to fill leaflets
                                    // or when there is no goal yet.
                                    if(droveGoal == null || droveGoal.LabelAsIComparable.ToString() == FULFILL_LEAFLET) {
                                        string requestedJewel = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "color").Value.AsIComparable;
                                        int jewelIndex = (int)Enum.Parse(typeof(jewelColors), requestedJewel, true);
                                        // Half of the colour's need plus the closeness term,
                                        // averaged. With activation 0.95 and a target 200 away,
                                        // that is (0.475 + 0.8) / 2 = 0.6375.
                                        double needValue = jewelsActivation[jewelIndex] * 0.5;
                                        double distance = 1 - (Math.Sqrt(Math.Pow(destinationX - currentCreature.X1, 2) + Math.Pow(destinationY - currentCreature.Y1, 2)) / MAXIMUM_DISTANCE);
                                        double feedback = (needValue + distance)/2;

                                        

                                        Console.WriteLine(". Jewel - lastMovementFeedback: {0}, currentFeedbackValue: {1}", lastMovementFeedback, feedback);
                                        // A move is sent only if it beats the last accepted move.
                                        // A worse move gets feedback 0 and the current target is
                                        // kept.
                                        if(feedback > lastMovementFeedback){                                             
                                            string jewelName = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "jewel").Value.AsIComparable;

                                            requestedThing = jewels.Find(item => item.Name == jewelName);
                                            // Asking twice for the same thing that has not been
                                            // seen for more than 5 cycles means it has vanished,
                                            // so it is dropped from memory.
                                            if (requestedThing == lastRequestedThing && requestedThing.lastSeen < (CurrentCognitiveCycle - CYCLES_TOLERANCE)){
                                                Console.WriteLine(". Jewel {0} - lastSeen: {1} - current: {2}. Already eaten by other creature...", requestedThing.Name, requestedThing.lastSeen, CurrentCognitiveCycle);
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, 0);
                                                Thread.Sleep(100);
                                                removeCollectedOrEaten(requestedThing.Name);
                                                requestedThing = null;
                                                lastMovementFeedback = 0;
                                            }
                                            else{
                                                // An accepted move is rewarded with its own score,
                                                // which becomes the value the next move must beat.
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, feedback);
                                                Thread.Sleep(100);
                                                lastMovementFeedback = feedback;
                                            }
                                            
                                        }
                                        else{
                                            CurrentAgent.ReceiveFeedback(sensoryInformation, 0);
                                            Console.WriteLine(". Jewel - Bad movement choice. Ignoring it...");
                                        }

                                        Console.WriteLine(". Jewel - needValue: {0}, distance: {1}, feedback: {2}", needValue, distance, feedback);
                                    }
                                    else {
                                        CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                        Console.WriteLine(". Jewel - Bad movement choice; should be going after food. Ignoring it...");
                                    }
                                }
                                else if (chosenExternalActionChunk.LabelAsIComparable.ToString().IndexOf("Food") >= 0) {
                                    // Food moves are accepted only when the current goal is
                                    // EAT_FOOD. A missing goal rejects them, unlike jewel moves.
                                    if(droveGoal != null && droveGoal.LabelAsIComparable.ToString() == EAT_FOOD) {
                                        // Feedback is closeness alone, so a target 300 away scores
                                        // 1 - 0.3 = 0.7.
                                        double distance = 1 - (Math.Sqrt(Math.Pow(destinationX - currentCreature.X1, 2) + Math.Pow(destinationY - currentCreature.Y1, 2)) / MAXIMUM_DISTANCE);
                                        double feedback = distance;

                                        Console.WriteLine(". Food - lastMovementFeedback: {0}, currentFeedbackValue: {1}", lastMovementFeedback, feedback);
                                        if(feedback > lastMovementFeedback) {
                                            string foodName = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "food").Value.AsIComparable;

                                            requestedThing = foods.Find(item => item.Name == foodName);
                                            // Uses the same staleness test as the jewel branch. A
                                            // food asked for twice and unseen for over
                                            // CYCLES_TOLERANCE cycles is dropped.
                                            if(requestedThing == lastRequestedThing && requestedThing.lastSeen < (CurrentCognitiveCycle - CYCLES_TOLERANCE)) {
                                                Console.WriteLine(". Food {0} - lastSeen: {1} - current: {2}. Already eaten by other creature...", requestedThing.Name, requestedThing.lastSeen, CurrentCognitiveCycle);
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, 0);
                                                Thread.Sleep(100);
                                                removeCollectedOrEaten(requestedThing.Name);
                                                requestedThing = null;
                                                lastMovementFeedback = 0;
                                            }
                                            else {
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, feedback);
                                                Thread.Sleep(100);
                                                lastMovementFeedback = feedback;
                                            }
                                        }
                                        else {
                                            CurrentAgent.ReceiveFeedback(sensoryInformation, 0);
                                            Console.WriteLine(". Food - Bad movement choice. Ignoring it...");
                                        }
                                        Console.WriteLine(". Food - distance: {0}, feedback: {1}", distance, feedback);
                                    }
                                    else {
                                        CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                        Console.WriteLine(". Food - Bad movement choice; should be going after jewels. Ignoring it...");
                                    }
                                }
                                    

                                // The move is sent only when a target was accepted. It is then
                                // remembered so a second request for it can be checked for
                                // staleness.
                                if(requestedThing != null){
                                    OnNewExternalActionSelected(actionType, requestedThing, null);
                                    lastRequestedThing = requestedThing;
                                }
                                break;
                            // Sends the collect, then removes the jewel with wasCollected true so
                            // it counts toward leaflets. Resetting lastMovementFeedback lets the
                            // next go_ move of any score be accepted.
                            case ClarionAgentActionType.COLLECT_JEWEL:
                                rotateRequested = false;
                                string jewelToCollect = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "jewel").Value.AsIComparable;
                                Thing collectJewel = jewels.Find(item => item.Name == jewelToCollect);
                                if(collectJewel != null) {
                                    OnNewExternalActionSelected(actionType, collectJewel, null);
                                    removeCollectedOrEaten(jewelToCollect, true);
                                    lastMovementFeedback = 0;
                                    Thread.Sleep(100);
                                }
                                else {
                                    Console.WriteLine("Target jewel is not found...");
                                }
                                break;

                            // Sends the eat and then forgets the food with its rules. A food
                            // already forgotten only gets a log line.
                            case ClarionAgentActionType.EAT_FOOD:
                                string foodToEat = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "food").Value.AsIComparable;
                                Thing eaten = foods.Find(item => item.Name == foodToEat);
                                rotateRequested = false;
                                if(eaten != null) {
                                    OnNewExternalActionSelected(actionType, eaten, null);
                                    removeCollectedOrEaten(foodToEat);
                                    lastMovementFeedback = 0;
                                    Thread.Sleep(100);
                                }
                                else {
                                    Console.WriteLine("Target food is not found...");
                                }
                                break;

                            case ClarionAgentActionType.ROTATE_CLOCKWISE:
                                rotateRequested = false;
                                // Rotating is accepted, with feedback 1, only while no go_ move is
                                // in progress. Otherwise it is punished with MIN.
                                if (lastMovementFeedback == 0){
                                    OnNewExternalActionSelected(ClarionAgentActionType.ROTATE_CLOCKWISE, null, null);
                                    CurrentAgent.ReceiveFeedback(sensoryInformation, 1);
                                    lastMovementFeedback = 0;
                                }
                                else{
                                    CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                    Console.WriteLine("No reason to request rotate clockwise...");
                                }
                                break;

                            case ClarionAgentActionType.CONTOUR_OBSTACLE:
                                // Re-checks the wall-ahead input. If it is MAX, the matching
                                // obstacles below are at least one, because the perception step
                                // used the same filter.
                                if (sensoryInformation[InputWallAhead] == CurrentAgent.Parameters.MAX_ACTIVATION){
                                    IEnumerable<Thing> obstacles = visualInput.Where(item => item.CategoryId == 1
                                                                            && item.DistanceToCreature <= CONTOUR_DISTANCE);
                                    // The obstacle is passed only when it is the only one in range
                                    // and the previous contour did not pass one. With one
                                    // obstacle, calls alternate between that obstacle and null,
                                    // since rotateRequested flips each time. Two or more obstacles
                                    // always give null.
                                    Thing obstacleToContour = (obstacles.Count() <= 1 && !rotateRequested) ? obstacles.First() : null;
                                    OnNewExternalActionSelected(actionType, obstacleToContour, null);
                                    lastMovementFeedback = 0;
                                    rotateRequested = !rotateRequested;
                                }
                                else{
                                    CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                    Console.WriteLine("No obstacle to contour...");
                                }
                                break;

                            // Sends the completed leaflet, then removes from collectedJewels the
                            // desired quantity of jewels of each item's exact colour, taking the
                            // first match each time.
                            case ClarionAgentActionType.DELIVER_LEAFLET:
                                rotateRequested = false;
                                OnNewExternalActionSelected(actionType, completedLeaflet, null);

                                foreach(LeafletItem jewelColor in completedLeaflet.items) {
                                    Console.WriteLine("Removing {0} {1} jewels from collected", jewelColor.desiredQuantity, jewelColor.color);
                                    for(int i = 0; i < jewelColor.desiredQuantity; i++) {
                                        Thing collectedJewel = collectedJewels.First(item => item.Material.Color == jewelColor.color);
                                        collectedJewels.Remove(collectedJewel);
                                    }
                                }
                                lastMovementFeedback = 0;
                                break;

                            // Handles one half of a step. Both sides must send this step's message
                            // and hear the other's, in either order. Talking first gets 0.5 and
                            // leaves justTalked set to wait for a listen. Talking after a good
                            // listen completes the step: it moves currentCycle forward or, at the
                            // closing greeting, ends the exchange with MAX.
                            case ClarionAgentActionType.TALK:
                                Console.WriteLine("\n\n[COMM] >>>>>>>>>> TALKING\n");
                                string myMessage = (string)chosenExternalActionChunk.First(item => item.AsDimensionValuePair.Dimension.ToString() == "message").Value.AsIComparable;
                                if (!justTalked) {
                                    // A message counts only if it matches the text for
                                    // currentCycle. Any other message is punished with MIN and not
                                    // sent.
                                    if ((myMessage.Equals(communicationMessages[0]) && currentCycle == communicationCycles.OPEN_GREETING) ||
                                        (myMessage.Equals(communicationMessages[2]) && currentCycle == communicationCycles.CLOSE_GREETING) ||
                                        (myMessage.Equals(communicationMessages[1]) && currentCycle == communicationCycles.MESSAGE)) {
                                        OnNewExternalActionSelected(actionType, null, myMessage);
                                        justTalked = true;
                                        // Waits one second after speaking before the loop goes on.
                                        Thread.Sleep(1000);
                                        if (justListened) {
                                            Console.WriteLine("\n\n[COMM] TALKING CORRECT CYCLE: Talked < {0} >\n", myMessage);
                                            if (currentCycle == communicationCycles.CLOSE_GREETING) {
                                                communicationDone = true;
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MAX_ACTIVATION);
                                                Console.WriteLine("\n\n[COMM] END OF CONVERSATION\n");
                                            }
                                            else{
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                                Console.WriteLine("\n\n[COMM] COMPLETED CYCLE {0}\n", Enum.GetName(typeof(communicationCycles), currentCycle));
                                                currentCycle++;
                                                justTalked = false;
                                            }
                                        }
                                        else {
                                            CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                            Console.WriteLine("\n\n[COMM] TALKING CORRECT CYCLE: Talked < {0} >\n", myMessage);
                                        }
                                        // Listen flags are cleared after every correct talk, so
                                        // the next step needs a fresh listen.
                                        justListened = false;
                                        justListenedNoise = false;
                                        justListenedNothing = false;
                                    }
                                    else {
                                        CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                        Console.WriteLine("\n\n[COMM] Trying to talk < {0} >, but should be talking < {1} >\n", myMessage, Enum.GetName(typeof(communicationCycles), currentCycle));
                                    }
                                    // Any talk attempt resets the listen and wrong-message
                                    // counters.
                                    listeningAttempts = 0;
                                    listenedWrongMessage = 0;
                                }
                                else {
                                    // Talking twice in a row without listening is punished, and
                                    // the listen flags are cleared.
                                    CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                    Console.WriteLine("\n\n[COMM] Trying to talk < {0} >, but should be listening\n", myMessage);
                                    justListened = false;
                                    justListenedNoise = false;
                                    justListenedNothing = false;
                                }
                                communicationAttempts++;
                                Console.WriteLine("\n\n[COMM] <<<<<<<<<< Talking. Total communication attempts: {0}\n", communicationAttempts);
                                break;

                            // Calls the handler and splits the returned text on spaces, angle
                            // brackets and colons, dropping empty parts. If the first part is
                            // "Ok.", a message was heard: part 1 is logged as the speaker and part
                            // 3 is compared with communicationMessages. Otherwise part 1 "Talking"
                            // means the other side is still talking, part 1 "Creatures" means
                            // several speakers, and anything else means nobody spoke.
                            case ClarionAgentActionType.LISTEN:
                                Console.WriteLine("\n\n[COMM] >>>>>>>>>> LISTENING\n");
                                if (!justListened) {
                                    string heardMessage = OnNewExternalActionSelected(actionType, null, null);
                                    string[] message = heardMessage.Split(new char[] { ' ', '<', '>', ':' }, StringSplitOptions.RemoveEmptyEntries);
                                    
                                    if (message[0].Equals("Ok.")) {
                                        justListened = true;
                                        if ((message[3].Equals(communicationMessages[0]) && currentCycle == communicationCycles.OPEN_GREETING) ||
                                            (message[3].Equals(communicationMessages[2]) && currentCycle == communicationCycles.CLOSE_GREETING) ||
                                            (message[3].Equals(communicationMessages[1]) && currentCycle == communicationCycles.MESSAGE)) {
                                            // If this agent has already talked in this step,
                                            // hearing the right message completes the step. If
                                            // not, justListened stays set with 0.5 and waits for
                                            // the talk.
                                            if (justTalked) {
                                                Console.WriteLine("\n\n[COMM] LISTENING CORRECT CYCLE: Creature {0} talked < {1} >\n", message[1], message[3]);
                                                if (currentCycle == communicationCycles.CLOSE_GREETING) {
                                                    communicationDone = true;
                                                    CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MAX_ACTIVATION);
                                                    Console.WriteLine("\n\n[COMM] END OF CONVERSATION\n");
                                                }
                                                else {
                                                    CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                                    Console.WriteLine("\n\n[COMM] COMPLETED CYCLE {0}\n", Enum.GetName(typeof(communicationCycles), currentCycle));
                                                    currentCycle++;
                                                    justListened = false;
                                                }
                                            }
                                            else {
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                                Console.WriteLine("\n\n[COMM] LISTENING CORRECT CYCLE: Creature {0} talked < {1} >\n", message[1], message[3]);
                                            }
                                            listenedWrongMessage = 0;
                                        }
                                        else {
                                            // A wrong message is counted first. When it repeats,
                                            // its index in communicationMessages is found. If the
                                            // agent is at MESSAGE and hears "hello" twice, the
                                            // index is 0, which is below 1, so the exchange goes
                                            // back to OPEN_GREETING. A message not in the array
                                            // leaves the index at 3, so no change is made.
                                            CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                            Console.WriteLine("\n\n[COMM] WRONG CYCLE: Listened to < {0} > while should have listened < {1} >", message[3], Enum.GetName(typeof(communicationCycles), currentCycle));
                                            if(listenedWrongMessage >= WRONG_MESSAGE_THRESHOLD) {
                                                int i;
                                                for(i = 0; i < (int)communicationCycles.NUM_OF_CYCLES; i++) {
                                                    if(communicationMessages[i].Equals(message[3]))
                                                        break;
                                                }
                                            
                                                if(i < (int)currentCycle) {
                                                    currentCycle = (communicationCycles)i;
                                                    Console.WriteLine("\n\n[COMM] Returning to the talking cycle {0}\n", Enum.GetName(typeof(communicationCycles), currentCycle));
                                                }
                                                listenedWrongMessage = 0;
                                            }
                                            else {
                                                listenedWrongMessage++;
                                                Console.WriteLine("\n\n[COMM] Listening wrong message {0}\n", listenedWrongMessage);
                                            }
                                            justListened = false;
                                        }
                                        // Any heard message clears justTalked and the failure
                                        // flags, so this agent must talk again for the step.
                                        justListenedNoise = false;
                                        justListenedNothing = false;
                                        justTalked = false;
                                        listeningAttempts = 0;
                                        Thread.Sleep(500);
                                    }
                                    else if (message[1].Equals("Talking")) {
                                        Console.WriteLine("\n\n[COMM] Still in the talking time.\n");
                                    }
                                    else {
                                        // Several speakers give 0.5. Silence gives 0.2 if this
                                        // agent has not talked yet, or 0.5 if it is waiting after
                                        // talking. The count logged is the number of parts minus
                                        // 7.
                                        if (message[1].Equals("Creatures")) {
                                            justListenedNoise = true;
                                            justListenedNothing = false;
                                            CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                            Console.WriteLine ("\n\n[COMM] Multiple creatures talking ({0}).\n", message.Length-7);
                                        }
                                        else {
                                            justListenedNothing = true;                                            
                                            justListenedNoise = false;
                                            if(!justTalked) {
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, 0.2);
                                            }
                                            else {
                                                CurrentAgent.ReceiveFeedback(sensoryInformation, 0.5);
                                            }                                            
                                            Console.WriteLine ("\n\n[COMM] No one talked.\n");
                                        }
                                        // Once the failed-listen count reaches the threshold, it
                                        // resets and justTalked is cleared, so this agent says its
                                        // step's message again.
                                        if (listeningAttempts >= LISTENING_THRESHOLD)
                                        {
                                            Console.WriteLine("\n\n[COMM] Listening attempts threshold reached {0}.\n", listeningAttempts);
                                            listeningAttempts = 0;
                                            justTalked = false;
                                        }
                                        else
                                        {
                                            listeningAttempts++;
                                            Console.WriteLine("\n\n[COMM] Listening attempts {0}\n", listeningAttempts);
                                        }                                       
                                    }
                                } 
                                else {
                                    // Listening again after a good listen, before talking, is
                                    // punished with MIN and clears justTalked.
                                    CurrentAgent.ReceiveFeedback(sensoryInformation, CurrentAgent.Parameters.MIN_ACTIVATION);
                                    Console.WriteLine("\n\n[COMM] Trying to listen, but should be talking\n");
                                    justTalked = false;
                                }
                                communicationAttempts++;
                                Console.WriteLine("\n\n[COMM] <<<<<<<<<< Listening. Total communication attempts: {0}\n", communicationAttempts);
                                break;
                        }
                    }
                }
                else {
                    Console.WriteLine("Do nothing...");
                }

                // The counter goes up on every pass, including passes where nothing was done, so
                // lastSeen ages even while the agent is idle.
                CurrentCognitiveCycle++;
                if (TimeBetweenCognitiveCycles > 0){
                    Thread.Sleep(TimeBetweenCognitiveCycles);
                }
            }

        }

    }
}
