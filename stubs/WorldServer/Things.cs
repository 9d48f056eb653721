// A plain stand-in for the world server that the agents talk to; the real one is a separate
// simulation program that is not in this repository.
using System;
using System.Collections.Generic;

namespace WorldServer
{
    /// <summary>
    /// A wall, jewel, food or the delivery spot: a rectangle from (X, Y), of size W x H (zero
    /// but for walls).
    /// </summary>
    internal class Item
    {
        public Item(int category, string name, double x, double y)
        {
            Category = category;
            Name = name;
            X = x;
            Y = y;
        }

        public int Category { get; private set; }
        public string Name { get; private set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double W { get; set; }
        public double H { get; set; }
        public string Color { get; set; }
    }

    internal class Body : Item
    {
        public Body(string name, double x, double y) : base(0, name, x, y)
        {
            Bag = new List<string>();
            Leaflets = new List<Leaflet>();
        }

        /// <summary>
        /// Degrees, clockwise on the screen (y grows downward); 0 faces along x.
        /// </summary>
        public double Heading { get; set; }
        /// <summary>
        /// Where it goes, or null; Ahead makes it go along its heading instead.
        /// </summary>
        public double[] Target { get; set; }
        public bool Ahead { get; set; }
        public double Fuel { get; set; }
        /// <summary>
        /// The colours of the jewels it collected.
        /// </summary>
        public List<string> Bag { get; private set; }
        public List<Leaflet> Leaflets { get; private set; }
        /// <summary>
        /// The number of the last word said when it last listened.
        /// </summary>
        public long LastHeard { get; set; }

        public void Stop()
        {
            Target = null;
            Ahead = false;
        }
    }

    internal class Leaflet
    {
        public Leaflet()
        {
            Needs = new Dictionary<string, int>();
        }

        public long Id { get; set; }
        /// <summary>
        /// How many jewels of each colour it asks for.
        /// </summary>
        public Dictionary<string, int> Needs { get; private set; }
    }

    /// <summary>
    /// A word a creature said, numbered in the order said.
    /// </summary>
    internal class Said
    {
        public string Speaker { get; set; }
        public string Word { get; set; }
        public long Number { get; set; }
        public DateTime At { get; set; }
    }
}
