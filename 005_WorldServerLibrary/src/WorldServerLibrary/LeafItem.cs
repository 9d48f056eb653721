/*
 * Plain mutable data holder with two integer properties and one string property, none validated.
 */
namespace WorldServerLibrary
{
    public class LeafItem
    {
        public LeafItem()
        {}

        public int NumLet
        {
            get;
            set;
        }

        public int NumSack
        {
            get;
            set;
        }

        /// <summary>
        /// Stays null until assigned, because the constructor sets nothing.
        /// </summary>
        public string Color
        {
            get;
            set;
        }
    }
}
