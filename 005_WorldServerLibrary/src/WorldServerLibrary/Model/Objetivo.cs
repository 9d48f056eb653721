/*
 * Models a numbered objective with a reward and a list of leaflets, which objetivoCumprido walks.
 */
using System.Collections.Generic;

namespace WorldServerLibrary.Model
{
    public class Objetivo
    {
        //Número do objetivo
        public int numObj { get; set; }
        public int recompensa { get; set; }
        
        public List<Leaflet> leaflets { get; set; }

        
        public bool objetivoCumprido() {
            foreach (Leaflet leaf in leaflets) {
                if (leaf.numDesejado - leaf.numDesejado != 0)
                {
                    return false;
                }
            }



            return true;
        }

        public Objetivo()
        {
            // Starts with an empty list, so objetivoCumprido can iterate right away; with no
            // leaflets it returns true.
            leaflets = new List<Leaflet>();
        }
    }
}
