// A plain stand-in for the world server that the agents talk to; the real one is a separate
// simulation program that is not in this repository.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace WorldServer
{
    /// <summary>
    /// One 800 x 600 world of walls, jewels, food, the delivery spot and creatures. Requests and
    /// the timer's ticks hold one lock over it. The wire format is the one WorldServerClient
    /// (005) describes.
    /// </summary>
    internal class World : IDisposable
    {
        private const double Width = 800;
        private const double Height = 600;
        private const int TickMilliseconds = 50;
        private const double Speed = 8;
        private const double BodyRadius = 10;
        private const double Reach = 40;
        private const double SightRange = 1000;
        private const double HalfFieldOfView = 60;
        private const double RotateStep = 30;
        private const double HearRange = 100;
        private const double FuelAtStart = 600;
        private const double FuelMax = 1000;
        private const double FuelPerFood = 300;
        private const double FuelPerTick = 0.05;
        private static readonly TimeSpan WordLife = TimeSpan.FromSeconds(5);
        private static readonly string[] Colors = { "red", "green", "blue", "yellow", "magenta", "white" };

        private readonly object gate = new object();
        private readonly Random random = new Random(1);
        private readonly Item spot = new Item(4, "DeliverySpot", 30, 30);
        /// <summary>
        /// Walls, jewels and food.
        /// </summary>
        private readonly List<Item> items = new List<Item>();
        private readonly Dictionary<string, Body> creatures = new Dictionary<string, Body>();
        private readonly List<Said> words = new List<Said>();
        private readonly Timer timer;
        private long nextId = 1;
        private long nextWord = 1;

        public World()
        {
            items.Add(new Item(1, "Wall1", 250, 330) { W = 20, H = 200 });
            items.Add(new Item(1, "Wall2", 480, 440) { W = 200, H = 20 });
            items.Add(new Item(1, "Wall3", 600, 80) { W = 20, H = 180 });
            AddThings(8, 5);
            timer = new Timer(Tick, null, TickMilliseconds, TickMilliseconds);
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        /// <summary>
        /// Answers one request line.
        /// </summary>
        public string Handle(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            lock (gate)
            {
                try
                {
                    return w[0] == "create" ? Create(w[1], Number(w[2]), Number(w[3]))
                        : w[0] == "things" ? AddThings(3, 2)
                        : Act(w[0], Find(w[1]), w);
                }
                catch (Exception e)
                {
                    return "error " + e.Message;
                }
            }
        }

        private string Act(string verb, Body b, string[] w)
        {
            switch (verb)
            {
                case "view":
                    return View(b);
                case "goto":
                    b.Stop();
                    b.Target = new[] { Number(w[2]), Number(w[3]) };
                    return "ok";
                case "ahead":
                    b.Stop();
                    b.Ahead = true;
                    return "ok";
                case "rotate":
                    b.Stop();
                    b.Heading = (b.Heading + RotateStep) % 360;
                    return "ok";
                case "stop":
                    b.Stop();
                    return "ok";
                case "eat":
                    return Take(b, w[2], 21);
                case "collect":
                    return Take(b, w[2], 3);
                case "deliver":
                    return Deliver(b, long.Parse(w[2]));
                case "say":
                    words.Add(new Said { Speaker = b.Name, Word = w[2], Number = nextWord++, At = DateTime.UtcNow });
                    return "ok";
                case "listen":
                    return Listen(b);
                default:
                    return "error unknown request " + verb;
            }
        }

        private Body Find(string name)
        {
            Body b;
            if (!creatures.TryGetValue(name, out b))
            {
                throw new ArgumentException("no creature " + name);
            }
            return b;
        }

        private string Create(string name, double x, double y)
        {
            if (creatures.ContainsKey(name) || name.Contains("Jewel") || name.Contains("Food"))
            {
                return "error name taken or not allowed: " + name;
            }
            Body b = new Body(name, x, y) { Fuel = FuelAtStart };
            for (int i = 0; i < 3; i++)
            {
                b.Leaflets.Add(NewLeaflet());
            }
            creatures.Add(name, b);
            return Line(b, b);
        }

        /// <summary>
        /// A leaflet asking for 1 to 3 jewels of 1 or 2 colours.
        /// </summary>
        private Leaflet NewLeaflet()
        {
            Leaflet leaflet = new Leaflet { Id = nextId++ };
            int count = random.Next(1, 4);
            string first = Colors[random.Next(Colors.Length)];
            if (count > 1 && random.Next(2) == 0)
            {
                leaflet.Needs[Colors.Where(c => c != first).ElementAt(random.Next(Colors.Length - 1))] = 1;
                count--;
            }
            leaflet.Needs[first] = count;
            return leaflet;
        }

        private string AddThings(int jewels, int foods)
        {
            for (int i = 0; i < jewels + foods; i++)
            {
                double x, y;
                do
                {
                    x = 20 + random.NextDouble() * (Width - 40);
                    y = 20 + random.NextDouble() * (Height - 40);
                }
                while (HitsWall(x, y, 20));
                items.Add(i < jewels
                    ? new Item(3, "Jewel" + nextId++, x, y) { Color = Colors[random.Next(Colors.Length)] }
                    : new Item(21 + random.Next(2), "Food" + nextId++, x, y));
            }
            return "ok";
        }

        /// <summary>
        /// Eats a food (category 21 or 22) or collects a jewel (3) within reach.
        /// </summary>
        private string Take(Body b, string name, int category)
        {
            Item thing = items.Find(i => i.Name == name && (i.Category == category || category == 21 && i.Category == 22));
            if (thing == null || Distance(b.X, b.Y, thing) > Reach)
            {
                return "no";
            }
            items.Remove(thing);
            if (category == 3)
            {
                b.Bag.Add(thing.Color);
            }
            else
            {
                b.Fuel = Math.Min(FuelMax, b.Fuel + FuelPerFood);
            }
            return "ok";
        }

        private string Deliver(Body b, long id)
        {
            Leaflet leaflet = b.Leaflets.Find(l => l.Id == id);
            if (leaflet == null || Distance(b.X, b.Y, spot) > Reach
                || leaflet.Needs.Any(n => b.Bag.Count(c => c == n.Key) < n.Value))
            {
                return "no";
            }
            foreach (KeyValuePair<string, int> need in leaflet.Needs)
            {
                for (int i = 0; i < need.Value; i++)
                {
                    b.Bag.Remove(need.Key);
                }
            }
            b.Leaflets.Remove(leaflet);
            return "ok";
        }

        /// <summary>
        /// What other creatures within hearing said since b last listened; the words are then
        /// taken as heard.
        /// </summary>
        private string Listen(Body b)
        {
            DateTime now = DateTime.UtcNow;
            words.RemoveAll(s => now - s.At > WordLife);
            List<Said> heard = words.Where(s => s.Number > b.LastHeard && s.Speaker != b.Name
                && creatures.ContainsKey(s.Speaker) && Distance(b.X, b.Y, creatures[s.Speaker]) <= HearRange).ToList();
            b.LastHeard = nextWord - 1;
            List<string> speakers = heard.Select(s => s.Speaker).Distinct().ToList();
            if (speakers.Count == 1)
            {
                return "Ok. <" + speakers[0] + "> says: " + heard.Last().Word;
            }
            if (speakers.Count > 1)
            {
                return "Several Creatures are talking at once: " + string.Join(" ", speakers);
            }
            return "Nobody spoke.";
        }

        /// <summary>
        /// The creature first, the delivery spot, its leaflets, then what is in its field of view.
        /// </summary>
        private string View(Body b)
        {
            List<string> seen = new List<string> { Line(b, b), Line(spot, b) };
            seen.AddRange(b.Leaflets.Select(l => "5555 Leaflet" + l.Id + " 0 0 0 " + l.Id + " "
                + string.Join(" ", l.Needs.Select(n => n.Key + ":" + n.Value))));
            seen.AddRange(items.Concat(creatures.Values).Where(t => t != b && Sees(b, t)).Select(t => Line(t, b)));
            return string.Join(";", seen);
        }

        private bool Sees(Body b, Item t)
        {
            double x = Clamp(b.X, t.X, t.X + t.W), y = Clamp(b.Y, t.Y, t.Y + t.H);
            double distance = Distance(b.X, b.Y, t);
            double angle = Math.Atan2(y - b.Y, x - b.X) * 180 / Math.PI - b.Heading;
            double off = Math.Abs((angle % 360 + 540) % 360 - 180);
            return distance == 0 || distance <= SightRange && off <= HalfFieldOfView;
        }

        private string Line(Item t, Body viewer)
        {
            string line = t.Category + " " + t.Name + " " + Text(t.X + t.W / 2) + " " + Text(t.Y + t.H / 2)
                + " " + Text(Distance(viewer.X, viewer.Y, t));
            Body c = t as Body;
            if (c != null)
            {
                List<string> goals = Colors.Where(color =>
                    c.Leaflets.Sum(l => l.Needs.ContainsKey(color) ? l.Needs[color] : 0) > c.Bag.Count(j => j == color)).ToList();
                return line + " " + Text(c.Fuel) + " " + (goals.Count > 0 ? string.Join(",", goals) : "-");
            }
            return t.Category == 3 ? line + " " + t.Color : line;
        }

        /// <summary>
        /// Moves each creature toward its target or along its heading, and burns its fuel. A move
        /// that would touch a wall or cross the border keeps just its x part, or else just its y
        /// part, where that part is free, so that the creature slides along; else it stops.
        /// </summary>
        private void Tick(object state)
        {
            lock (gate)
            {
                foreach (Body b in creatures.Values)
                {
                    b.Fuel = Math.Max(0, b.Fuel - FuelPerTick);
                    if (b.Target == null && !b.Ahead)
                    {
                        continue;
                    }
                    bool arrived = false;
                    if (b.Target != null)
                    {
                        double dx = b.Target[0] - b.X, dy = b.Target[1] - b.Y;
                        arrived = Math.Sqrt(dx * dx + dy * dy) <= Speed;
                        b.Heading = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360;
                    }
                    double x = arrived ? b.Target[0] : b.X + Speed * Math.Cos(b.Heading * Math.PI / 180);
                    double y = arrived ? b.Target[1] : b.Y + Speed * Math.Sin(b.Heading * Math.PI / 180);
                    bool blocked = Blocked(x, y);
                    if (blocked && !Blocked(x, b.Y))
                    {
                        y = b.Y;
                        blocked = false;
                    }
                    else if (blocked && !Blocked(b.X, y))
                    {
                        x = b.X;
                        blocked = false;
                    }
                    if (!blocked)
                    {
                        b.X = x;
                        b.Y = y;
                    }
                    if (blocked || arrived)
                    {
                        b.Stop();
                    }
                }
            }
        }

        private bool Blocked(double x, double y)
        {
            return x < 0 || y < 0 || x > Width || y > Height || HitsWall(x, y, BodyRadius);
        }

        private bool HitsWall(double x, double y, double margin)
        {
            return items.Any(i => i.Category == 1 && Distance(x, y, i) < margin);
        }

        /// <summary>
        /// From a point to the nearest point of a thing.
        /// </summary>
        private static double Distance(double x, double y, Item t)
        {
            double dx = Clamp(x, t.X, t.X + t.W) - x, dy = Clamp(y, t.Y, t.Y + t.H) - y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double Clamp(double v, double min, double max)
        {
            return Math.Max(min, Math.Min(max, v));
        }

        private static double Number(string word)
        {
            return double.Parse(word, CultureInfo.InvariantCulture);
        }

        private static string Text(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
