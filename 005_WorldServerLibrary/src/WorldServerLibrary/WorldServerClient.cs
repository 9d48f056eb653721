using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using WorldServerLibrary.Model;

namespace WorldServerLibrary
{
    /// <summary>
    /// Talks to the world server over TCP in plain text lines: one request line, one reply line.
    /// A request is a verb and its words, split on spaces (names have none). A reply is "ok",
    /// "no" (the action failed), "error ..." (a bad request), the heard line for listen, or
    /// things separated by ';', each "category name x y distance" and for a creature
    /// "fuel colour,colour" ('-' for none), for a jewel "colour", for a leaflet "id colour:count...".
    /// </summary>
    public class WorldServerClient : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;
        private readonly object gate = new object();

        public WorldServerClient(string host, int port)
        {
            tcp = new TcpClient(host, port);
            reader = new StreamReader(tcp.GetStream());
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        public void Dispose()
        {
            tcp.Close();
        }

        public Creature CreateCreature(string name, double x, double y)
        {
            return (Creature)ParseThing(Send("create", name, x, y));
        }

        /// <summary>
        /// The creature itself first, then the delivery spot, its leaflets and what it sees.
        /// </summary>
        public IList<Thing> GetView(string creatureName)
        {
            return Send("view", creatureName).Split(';').Select(ParseThing).ToList();
        }

        public void GoTo(string name, double x, double y)
        {
            Send("goto", name, x, y);
        }

        public void GoAhead(string name)
        {
            Send("ahead", name);
        }

        public void Rotate(string name)
        {
            Send("rotate", name);
        }

        public void Stop(string name)
        {
            Send("stop", name);
        }

        public bool Eat(string name, string foodName)
        {
            return Send("eat", name, foodName) == "ok";
        }

        public bool Collect(string name, string jewelName)
        {
            return Send("collect", name, jewelName) == "ok";
        }

        public bool Deliver(string name, long leafletId)
        {
            return Send("deliver", name, leafletId) == "ok";
        }

        /// <summary>
        /// Adds new jewels and food at random free places.
        /// </summary>
        public void CreateThings()
        {
            Send("things");
        }

        public void Say(string name, string word)
        {
            Send("say", name, word);
        }

        public string Listen(string name)
        {
            return Send("listen", name);
        }

        private string Send(params object[] words)
        {
            string request = string.Join(" ", words.Select(w => Convert.ToString(w, CultureInfo.InvariantCulture)));
            string reply;
            try
            {
                lock (gate)
                {
                    writer.WriteLine(request);
                    reply = reader.ReadLine();
                }
            }
            catch (IOException e) when (e.InnerException is ThreadAbortException)
            {
                // The stream wraps an abort of the calling thread; end the thread as the abort.
                throw e.InnerException;
            }
            if (reply == null)
            {
                throw new IOException("The world server closed the connection.");
            }
            if (reply.StartsWith("error "))
            {
                throw new InvalidOperationException("World server: " + reply.Substring(6) + " (" + request + ")");
            }
            return reply;
        }

        private static Thing ParseThing(string text)
        {
            string[] w = text.Split(' ');
            int category = int.Parse(w[0]);
            Thing thing;
            if (category == 0)
            {
                thing = new Creature
                {
                    Fuel = Number(w[5]),
                    ActiveGoals = w[6] == "-" ? new List<string>() : w[6].Split(',').ToList()
                };
            }
            else if (category == 5555)
            {
                thing = new Leaflet
                {
                    ID = long.Parse(w[5]),
                    items = w.Skip(6).Select(i => i.Split(':'))
                        .Select(p => new LeafletItem { color = p[0], desiredQuantity = int.Parse(p[1]) }).ToList()
                };
            }
            else
            {
                thing = new Thing();
                if (category == 3)
                {
                    thing.Material.Color = w[5];
                }
            }
            thing.CategoryId = category;
            thing.Name = w[1];
            thing.X1 = Number(w[2]);
            thing.Y1 = Number(w[3]);
            thing.DistanceToCreature = Number(w[4]);
            return thing;
        }

        private static double Number(string word)
        {
            return double.Parse(word, CultureInfo.InvariantCulture);
        }
    }
}
