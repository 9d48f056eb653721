using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using WorldServerAgent;
using WorldServerLibrary;
using WorldServerLibrary.Model;

namespace WorldServerAgentExample
{
    /// <summary>
    /// Runs 002's ClarionAgent on a creature of the world server: each cycle the agent judges what
    /// the creature sees and the chosen action is sent to the server.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Arguments: the world server's address (default 127.0.0.1) and port (default 4011).
        /// </summary>
        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 4011;
            string name = "Agent" + Process.GetCurrentProcess().Id;

            using (WorldServerClient client = new WorldServerClient(host, port))
            {
                Creature creature = client.CreateCreature(name, 400, 300);
                Console.WriteLine("{0} at {1}, {2} wants {3}", name, creature.X1, creature.Y1, string.Join(",", creature.ActiveGoals));
                ClarionAgent agent = new ClarionAgent { TimeBetweenCognitiveCycles = 200 };
                agent.OnNewVisualSensorialInformation += () => See(client, name, agent);
                agent.OnNewExternalActionSelected += action => Act(client, name, agent, action);
                agent.Run();
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                agent.Abort(true);
            }
        }

        /// <summary>
        /// Keeps the agent's creature current and returns the things around it. The view also
        /// holds the creature itself, its leaflets (at distance 0) and the delivery spot, which
        /// the agent would take for things to sack within reach; they are left out.
        /// </summary>
        private static IList<Thing> See(WorldServerClient client, string name, ClarionAgent agent)
        {
            IList<Thing> view = client.GetView(name);
            agent.Creature = (Creature)view[0];
            return view.Skip(1).Where(t => !(t is Leaflet) && t.CategoryId != 4).ToList();
        }

        /// <summary>
        /// Sends the command for the chosen action. Of the things handed to the agent only jewels
        /// can be sacked, so SACK_IT collects.
        /// </summary>
        private static void Act(WorldServerClient client, string name, ClarionAgent agent, ClarionAgentActionType action)
        {
            Creature self = agent.Creature;
            Console.WriteLine("{0} at {1:0}, {2:0}, fuel {3:0}: {4}", name, self.X1, self.Y1, self.Fuel, action);
            switch (action)
            {
                case ClarionAgentActionType.ROTATE_CLOCKWISE:
                    client.Rotate(name);
                    break;
                case ClarionAgentActionType.GO_AHEAD:
                    client.GoAhead(name);
                    break;
                case ClarionAgentActionType.GO_TO_JEWEL:
                    client.GoTo(name, agent.param[0], agent.param[1]);
                    break;
                case ClarionAgentActionType.GO_TO_FOOD:
                    client.GoTo(name, agent.param_food[0], agent.param_food[1]);
                    break;
                case ClarionAgentActionType.SACK_IT:
                    bool taken = client.Collect(name, agent.SackItItem.Name);
                    Console.WriteLine("{0} {1} {2} jewel {3}", name, taken ? "collected" : "could not collect",
                        agent.SackItItem.Material.Color, agent.SackItItem.Name);
                    break;
            }
        }
    }
}
