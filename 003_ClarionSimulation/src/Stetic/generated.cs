/*
 * Window setup helpers: Initialize sets a static flag once per process, and both GetActionGroup
 * overloads return null.
 */
using System;

namespace Stetic
{
	internal class Gui
	{
		private static bool initialized = false;
			
		public Gui ()
		{
		}
		
		internal static void Initialize (Gtk.Widget iconRenderer)
		{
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
			// Forwards the type's full name; a null type throws NullReferenceException here.
			return GetActionGroup (type.FullName);
		}

		public static Gtk.ActionGroup GetActionGroup (string name)
		{
			return null;
		}
	}
}
