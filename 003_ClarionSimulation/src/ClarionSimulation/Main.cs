using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gtk;
using WorldServerLibrary;
using WorldServerLibrary.Model;

namespace ClarionSimulation
{
    /// <summary>
    /// Starts the simulation: connects to the world server, creates the agent's creature, runs
    /// the agent on what the creature sees and sends the world each action it chooses, with the
    /// Mind window open until it is closed.
    /// </summary>
    class MainClass
    {
        /// <summary>
        /// How far the creature steps aside from an obstacle it contours.
        /// </summary>
        private const double CONTOUR_STEP = 60;

        private static WorldServerClient client;
        private static string creatureName;
        private static Creature creature;
        private static volatile bool closing;
        private static readonly ManualResetEvent parked = new ManualResetEvent(false);

        /// <summary>
        /// Arguments: the world server's host and port (default 127.0.0.1 and 4011), then the
        /// creature's name and its starting x and y (default a name of its own at a random place).
        /// </summary>
        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 4011;
            creatureName = args.Length > 2 ? args[2] : "Creature" + System.Diagnostics.Process.GetCurrentProcess().Id;
            Random random = new Random();
            double x = args.Length > 3 ? double.Parse(args[3]) : 100 + random.Next(600);
            double y = args.Length > 4 ? double.Parse(args[4]) : 100 + random.Next(400);

            client = new WorldServerClient(host, port);
            creature = client.CreateCreature(creatureName, x, y);
            Console.WriteLine("Creature {0} is at ({1}, {2})", creatureName, x, y);

            ClarionAgent agent = new ClarionAgent();
            agent.OnNewVisualSensorialInformation += See;
            agent.OnNewExternalActionSelected += Act;

            Application.Init();
            Mind mind = new Mind();
            mind.DeleteEvent += (o, e) =>
            {
                // The agent's thread is aborted where it asks for its next view, outside the
                // framework's locks; aborted inside them, it would leave them held and the
                // agent could not die.
                closing = true;
                parked.WaitOne(TimeSpan.FromSeconds(5));
                agent.Abort(true);
                Application.Quit();
            };
            agent.Run();
            Application.Run();
            client.Dispose();
        }

        private static IList<Thing> See()
        {
            if (closing)
            {
                parked.Set();
                Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            IList<Thing> view = client.GetView(creatureName);
            creature = (Creature)view[0];
            return view;
        }

        /// <summary>
        /// Sends the world the command for the action. A contoured obstacle is passed by stepping
        /// aside, at right angles to the way to it; without one the creature turns. A listen
        /// returns what was heard.
        /// </summary>
        private static string Act(ClarionAgentActionType action, Thing thing, string message)
        {
            switch (action)
            {
                case ClarionAgentActionType.GO_POSITION:
                    client.GoTo(creatureName, thing.X1, thing.Y1);
                    break;
                case ClarionAgentActionType.EAT_FOOD:
                    client.Eat(creatureName, thing.Name);
                    break;
                case ClarionAgentActionType.COLLECT_JEWEL:
                    client.Collect(creatureName, thing.Name);
                    break;
                case ClarionAgentActionType.DELIVER_LEAFLET:
                    client.Deliver(creatureName, ((Leaflet)thing).ID);
                    break;
                case ClarionAgentActionType.ROTATE_CLOCKWISE:
                    client.Rotate(creatureName);
                    break;
                case ClarionAgentActionType.CONTOUR_OBSTACLE:
                    double dx = thing == null ? 0 : thing.X1 - creature.X1;
                    double dy = thing == null ? 0 : thing.Y1 - creature.Y1;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    if (d > 0)
                        client.GoTo(creatureName, creature.X1 - dy / d * CONTOUR_STEP, creature.Y1 + dx / d * CONTOUR_STEP);
                    else
                        client.Rotate(creatureName);
                    break;
                case ClarionAgentActionType.CREATE_THINGS:
                    client.CreateThings();
                    break;
                case ClarionAgentActionType.TALK:
                    client.Say(creatureName, message);
                    break;
                case ClarionAgentActionType.LISTEN:
                    return client.Listen(creatureName);
            }
            return "";
        }
    }
}
