/*
 * Holds static Gtk designer helpers; Initialize sets a shared flag on its first call and does
 * nothing on later calls.
 */
using System;
namespace Stetic {
	internal class Gui {

		private static bool initialized = false;
		public Gui () {
		}
		
		internal static void Initialize (Gtk.Widget iconRenderer) {
			if (!initialized) {
				initialized = true;
			}
		}
	}
	internal class ActionGroups
	{
		public ActionGroups ()
		{
		}
		
		public static Gtk.ActionGroup GetActionGroup (System.Type type)
		{
			// Delegates to the string overload using the type's full name.
			return GetActionGroup (type.FullName);
		}
		
		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}

}
