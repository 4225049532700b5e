/*
 * Lets a window be moved by dragging it with the left mouse button anywhere on it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interactivity;
namespace BRARETEC.Backup.Behaviours
{
	public class DragBehavior : Behavior<Window>
	{
		protected override void OnAttached()
		{
			this.AssociatedObject.MouseDown += (sender, e) =>
			{
			    // DragMove needs the left button held down.
			    if(e.ChangedButton == MouseButton.Left)
			    {
					AssociatedObject.DragMove();
			    }
			};
		}
	}
}
