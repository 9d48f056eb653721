using System.Collections.Generic;

namespace WorldServerLibrary.Model
{
    public class Creature : Thing
    {
        public Creature()
        {
            ActiveGoals = new List<string>();
        }

        public double Fuel { get; set; }
        /// <summary>
        /// The jewel colours its leaflets still ask for, beyond what its bag holds.
        /// </summary>
        public List<string> ActiveGoals { get; set; }
    }
}
