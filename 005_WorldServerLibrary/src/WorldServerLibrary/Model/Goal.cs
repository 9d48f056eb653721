/*
 * Plain data holder for one goal: a color, two counts and a completion flag that starts false.
 */
namespace WorldServerLibrary.Model
{
    public class Goal
    {
        public Goal()
        {
            this.completed = false;
        }

        public string Color { get; set; }
        public int NumRequest { get; set; }
        public int NumStack { get; set; }
        public bool completed { get; set; }
    }
}
