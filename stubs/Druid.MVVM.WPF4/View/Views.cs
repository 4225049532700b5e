// Stand-in for the Druid.MVVM.WPF4 library's view types: the IView a view model is given, and
// the window and user control bases that views derive from.
using System.Windows;
using System.Windows.Controls;

namespace Druid.MVVM.WPF4.View
{
    public interface IView
    {
        object DataContext { get; set; }
    }

    public class BaseWindow : Window, IView
    {
        /// <summary>
        /// Shows a child view inside this window; the base window hosts none.
        /// </summary>
        public virtual void ShowChild(IView view)
        {
        }
    }

    public class BaseUserControl : UserControl, IView
    {
    }
}
