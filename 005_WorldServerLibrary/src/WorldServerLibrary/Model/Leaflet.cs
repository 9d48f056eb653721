using System.Collections.Generic;

namespace WorldServerLibrary.Model
{
    /// <summary>
    /// A leaflet a creature holds: jewels by colour and count, delivered together at the spot.
    /// </summary>
    public class Leaflet : Thing
    {
        public Leaflet()
        {
            CategoryId = 5555;
            items = new List<LeafletItem>();
        }

        public long ID { get; set; }
        public List<LeafletItem> items { get; set; }
    }

    public class LeafletItem
    {
        public string color { get; set; }
        public int desiredQuantity { get; set; }
    }
}
