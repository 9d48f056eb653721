/*
 * Drives a world server client over TCP against a server that the constructor starts on a free
 * local port. Each test creates its own creatures, acts on them through client calls and reads the
 * results back through GetView. That list starts with the viewer itself, then the category-4
 * thing, then the viewer's leaflets, then whatever lies in front of it. Movement happens on the
 * server's own time, so the helpers poll through WaitUntil for up to 20 seconds instead of
 * sleeping for a fixed time. LookAround and FindJewel turn the creature a full circle to see
 * beyond its forward view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WorldServerLibrary;
using WorldServerLibrary.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client against the world server stand-in, started here on a free local port; each
    /// test gets a new server and so the same seeded world.
    /// </summary>
    public class WorldServerClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 asks the operating system for a free port, and the port actually used is read
        /// from server.Port after Start.
        /// </summary>
        private readonly WorldServer.Server server = new WorldServer.Server("127.0.0.1", 0);
        private readonly WorldServerClient client;

        public WorldServerClientTests()
        {
            server.Start();
            client = new WorldServerClient("127.0.0.1", server.Port);
        }

        public void Dispose()
        {
            client.Dispose();
            server.Stop();
        }

        [Fact]
        public void ACreatureSeesItselfTheSpotItsLeafletsAndWhatIsInFrontOfIt()
        {
            Creature made = client.CreateCreature("Ann", 400, 300);
            IList<Thing> view = client.GetView("Ann");

            Creature self = Assert.IsType<Creature>(view[0]);
            Assert.Equal("Ann", self.Name);
            Assert.Equal(0, self.DistanceToCreature);
            // Fuel may drop a little between creation and the view, so up to 5 units below the
            // creation value is accepted.
            Assert.InRange(self.Fuel, made.Fuel - 5, made.Fuel);
            Assert.Equal(4, view[1].CategoryId);
            List<Leaflet> leaflets = view.OfType<Leaflet>().ToList();
            // There are three distinct leaflets of one to three jewels each, and the creature's
            // active goals must be exactly the distinct colours they ask for, compared in sorted
            // order.
            Assert.Equal(3, leaflets.Select(l => l.ID).Distinct().Count());
            Assert.All(leaflets, l => Assert.InRange(l.items.Sum(i => i.desiredQuantity), 1, 3));
            Assert.Equal(leaflets.SelectMany(l => l.items).Select(i => i.color).Distinct().OrderBy(c => c),
                self.ActiveGoals.OrderBy(c => c));

            List<Thing> ahead = view.Skip(2 + leaflets.Count).ToList();
            Assert.NotEmpty(ahead);
            Assert.All(ahead, t => Assert.InRange(t.DistanceToCreature, 0, 1000));
            // For every thing except those of category 1, the distance must equal the Euclidean
            // distance from the creation point 400, 300 to the thing's X1, Y1, to two decimal
            // places.
            Assert.All(ahead.Where(t => t.CategoryId != 1), t =>
                Assert.Equal(Math.Sqrt(Math.Pow(t.X1 - 400, 2) + Math.Pow(t.Y1 - 300, 2)), t.DistanceToCreature, 2));
            Assert.All(ahead.Where(t => t.CategoryId == 3), t => Assert.Contains(t.Material.Color,
                new[] { "red", "green", "blue", "yellow", "magenta", "white" }));

            // Six rotations are half of the twelve that LookAround uses for a full turn, so the
            // creature faces the other way and nothing seen ahead may appear again.
            for (int i = 0; i < 6; i++)
            {
                client.Rotate("Ann");
            }
            List<Thing> behind = client.GetView("Ann").Skip(2 + leaflets.Count).ToList();
            Assert.NotEmpty(behind);
            Assert.Empty(behind.Select(t => t.Name).Intersect(ahead.Select(t => t.Name)));
        }

        [Fact]
        public void GoingToAPointOrAheadMovesTheCreatureUntilItStops()
        {
            client.CreateCreature("Ann", 400, 300);
            client.GoAhead("Ann");
            // Going ahead from 400 must raise X1 past 430, so the new creature moves along the x
            // axis and its Y1 stays at 300.
            Assert.True(WaitUntil(() => Self("Ann").X1 > 430));
            client.Stop("Ann");
            Creature stopped = Self("Ann");
            // After Stop, the position must not change over the next 200 ms.
            Thread.Sleep(200);
            Assert.Equal(stopped.X1, Self("Ann").X1);
            Assert.Equal(300, stopped.Y1);

            Walk("Ann", 450, 340);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EatingOrCollectingTakesAThingWithinReachOutOfTheWorld(bool food)
        {
            client.CreateCreature("Ann", 400, 300);
            // The farthest thing of the wanted kind seen in a full turn is chosen, so the first
            // creature cannot take it from where it stands.
            Thing thing = LookAround("Ann").Where(t => food ? t.Name.Contains("Food") : t.Name.Contains("Jewel"))
                .OrderBy(t => t.DistanceToCreature).Last();
            Func<string, bool> take = who => food ? client.Eat(who, thing.Name) : client.Collect(who, thing.Name);
            Assert.False(take("Ann"));

            // A second creature created at the thing's own position is within reach, and its fuel
            // at creation is the baseline for the change checked below.
            double fuel = client.CreateCreature("Bob", thing.X1, thing.Y1).Fuel;
            Assert.True(take("Bob"));
            Assert.DoesNotContain(client.GetView("Bob"), t => t.Name == thing.Name);
            Assert.False(take("Bob"));
            // Eating must raise fuel by 290 to 300, while collecting must leave it unchanged or up
            // to 10 lower.
            Assert.InRange(Self("Bob").Fuel - fuel, food ? 290 : -10, food ? 300 : 0);
        }

        [Fact]
        public void OnlyACompletedLeafletIsDeliveredAtTheSpotAndOnlyOnce()
        {
            client.CreateCreature("Ann", 30, 30);
            // The leaflet needing the fewest jewels keeps the walking short. The creature starts
            // at 30, 30, where delivery later succeeds, but with nothing collected yet this first
            // delivery fails.
            Leaflet leaflet = client.GetView("Ann").OfType<Leaflet>().OrderBy(l => l.items.Sum(i => i.desiredQuantity)).First();
            Assert.False(client.Deliver("Ann", leaflet.ID));

            Walk("Ann", 400, 300);
            foreach (LeafletItem item in leaflet.items)
            {
                for (int i = 0; i < item.desiredQuantity; i++)
                {
                    // FindJewel looks again for every jewel, because each collected jewel leaves
                    // the world.
                    Thing jewel = FindJewel("Ann", item.color);
                    Walk("Ann", jewel.X1, jewel.Y1);
                    Assert.True(client.Collect("Ann", jewel.Name));
                }
            }
            // With every jewel collected, delivery still fails away from 30, 30. After it succeeds
            // there, the leaflet leaves the view and a second delivery fails.
            Assert.False(client.Deliver("Ann", leaflet.ID));
            Walk("Ann", 30, 30);
            Assert.True(client.Deliver("Ann", leaflet.ID));
            Assert.DoesNotContain(client.GetView("Ann").OfType<Leaflet>(), l => l.ID == leaflet.ID);
            Assert.False(client.Deliver("Ann", leaflet.ID));
        }

        [Fact]
        public void CreatingThingsAddsJewelsAndFood()
        {
            client.CreateCreature("Ann", 400, 300);
            List<string> before = LookAround("Ann").Select(t => t.Name).ToList();
            for (int i = 0; i < 3; i++)
            {
                client.CreateThings();
            }
            List<string> added = LookAround("Ann").Select(t => t.Name).Except(before).ToList();
            Assert.Contains(added, n => n.Contains("Jewel"));
            Assert.Contains(added, n => n.Contains("Food"));
        }

        [Fact]
        public void AWordSaidIsHeardOnceByACreatureNearIt()
        {
            client.CreateCreature("Ann", 400, 300);
            client.CreateCreature("Bob", 450, 300);
            client.CreateCreature("Cid", 700, 100);
            client.Say("Ann", "hello");
            // The creature 50 units away hears the word once, after which its next Listen reports
            // nothing, and the distant creature hears nothing at all.
            Assert.Equal("Ok. <Ann> says: hello", client.Listen("Bob"));
            Assert.Equal("Nobody spoke.", client.Listen("Bob"));
            Assert.Equal("Nobody spoke.", client.Listen("Cid"));

            client.CreateCreature("Dan", 430, 340);
            client.Say("Ann", "bye");
            client.Say("Dan", "bye");
            // With two speakers the reply takes another form, and only its second word is checked.
            Assert.Equal("Creatures", client.Listen("Bob").Split(' ')[1]);
        }

        [Fact]
        public void NothingIsHeardWhenNobodySpoke()
        {
            client.CreateCreature("Ann", 400, 300);
            client.CreateCreature("Bob", 450, 300);
            Assert.Equal("Nobody spoke.", client.Listen("Bob"));
            client.Say("Ann", "hello");
            // A creature does not hear the word it said itself.
            Assert.Equal("Nobody spoke.", client.Listen("Ann"));
        }

        [Fact]
        public void AnAbortWhileWaitingForAReplyEndsTheThreadAsAnAbort()
        {
            // This listener never accepts or answers, so GetView stays blocked waiting for a
            // reply, which is where Thread.Abort reaches it.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Exception ended = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    new WorldServerClient("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port).GetView("Ann");
                }
                catch (Exception e)
                {
                    ended = e;
                }
            });
            thread.Start();
            // The pause gives the thread time to reach its wait for the reply before it is
            // aborted.
            Thread.Sleep(300);
            thread.Abort();
            thread.Join();
            silent.Stop();
            // The caught exception must be ThreadAbortException itself, not one that wraps or
            // replaces it.
            Assert.IsType<ThreadAbortException>(ended);
        }

        private Creature Self(string name)
        {
            // The viewer comes first in its own view, so element 0 holds its current state.
            return (Creature)client.GetView(name)[0];
        }

        private void Walk(string name, double x, double y)
        {
            client.GoTo(name, x, y);
            // Arrival is judged to within 0.01 on both axes, and if the 20-second wait runs out,
            // the message names the creature and the target.
            Assert.True(WaitUntil(() => Math.Abs(Self(name).X1 - x) < 0.01 && Math.Abs(Self(name).Y1 - y) < 0.01),
                name + " did not get to " + x + ", " + y);
        }

        /// <summary>
        /// What the creature sees while it turns round once (12 steps), but itself, the spot and
        /// its leaflets.
        /// </summary>
        private List<Thing> LookAround(string name)
        {
            List<Thing> seen = new List<Thing>();
            for (int i = 0; i < 12; i++)
            {
                // Things are matched by name, so one in view across several steps is added only
                // once. ToList materialises the batch before AddRange, because the filter reads
                // seen while the list is being extended.
                seen.AddRange(client.GetView(name).Skip(1)
                    .Where(t => t.CategoryId != 4 && !(t is Leaflet) && !seen.Any(s => s.Name == t.Name)).ToList());
                client.Rotate(name);
            }
            return seen;
        }

        /// <summary>
        /// The nearest jewel of a colour in sight, creating things until there is one.
        /// </summary>
        private Thing FindJewel(string name, string color)
        {
            // Each round that finds no jewel of the colour creates more things and looks again.
            // After 20 rounds the search fails with an exception.
            for (int i = 0; i < 20; i++)
            {
                Thing jewel = LookAround(name).Where(t => t.CategoryId == 3 && t.Material.Color == color)
                    .OrderBy(t => t.DistanceToCreature).FirstOrDefault();
                if (jewel != null)
                {
                    return jewel;
                }
                client.CreateThings();
            }
            throw new Exception("no " + color + " jewel in sight");
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // A condition that is already true returns at once; otherwise it is checked every 20
            // ms until 20 seconds have passed.
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(20))
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
