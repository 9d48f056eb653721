/*
 * A top-level Gtk window that builds itself when constructed: it sets its name, translated title,
 * centered position and 400x300 default size, then shows itself.
 */
using Gtk;

namespace ClarionSimulation
{
	public class Mind : Gtk.Window
	{
		public Mind () : 
				base (Gtk.WindowType.Toplevel)
		{
			this.Build ();
		}

		/// <summary>
		/// The constructor calls this virtual method, so a subclass override runs before that
		/// subclass's own constructor body.
		/// </summary>
		protected virtual void Build ()
		{
			Stetic.Gui.Initialize (this);
			this.Name = "ClarionSimulation.Mind";
			this.Title = Mono.Unix.Catalog.GetString ("Mind");
			this.WindowPosition = Gtk.WindowPosition.CenterOnParent;
			if ((this.Child != null)) {
				this.Child.ShowAll ();
			}
			this.DefaultWidth = 400;
			this.DefaultHeight = 300;
			this.Show ();
		}
	}
}
