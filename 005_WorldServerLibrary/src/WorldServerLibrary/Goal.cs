/*
 * Holds a goal's color, two counts and a completion flag, which starts false for each new goal.
 */
namespace WorldServerLibrary
{
    public class Goal
    {
        public string Color {get;set;}
        public int NumRequest {get;set;}
        public int NumStack {get;set;}
        public bool completed {get;set;}

        public Goal()
        {
            completed = false;
        }
    }
}
