namespace WorldServerLibrary.Model
{
    /// <summary>
    /// Something in the world as a creature sees it. CategoryId tells its kind: creature 0,
    /// wall 1, jewel 3, delivery spot 4, food 21 and 22, leaflet 5555.
    /// </summary>
    public class Thing
    {
        public Thing()
        {
            Material = new Material();
        }

        public int CategoryId { get; set; }
        public string Name { get; set; }
        public double X1 { get; set; }
        public double Y1 { get; set; }
        /// <summary>
        /// For a wall, the distance to its nearest point; otherwise centre to centre.
        /// </summary>
        public double DistanceToCreature { get; set; }
        public Material Material { get; set; }
        /// <summary>
        /// Left to the agent, which notes here when it last saw the thing.
        /// </summary>
        public double lastSeen { get; set; }
    }

    public class Material
    {
        /// <summary>
        /// A jewel's colour, one of red, green, blue, yellow, magenta and white; null otherwise.
        /// </summary>
        public string Color { get; set; }
    }
}
