/*
 * Dialog window that hides its close box at construction and, once loaded, gives keyboard focus to
 * the cancel button if visible, otherwise the negative button if visible, otherwise the positive
 * button.
 */
using System.Windows;
using System.Windows.Input;
using Druid.MVVM.WPF4.Helpers;
using Druid.MVVM.WPF4.View;

namespace ManagementConsole.View
{
    /// <summary>
    /// Interaction logic for DialogView.xaml
    /// </summary>
    public partial class DialogView : BaseWindow
    {
        public DialogView()
        {
            this.InitializeComponent();
            InteropHelper.HideCloseBox(this);
        }

        private void BaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var button = _positiveButton;
            if(_cancelButton.Visibility == Visibility.Visible)
            {
                button = _cancelButton;
            }
            else if(_negativeButton.Visibility == Visibility.Visible)
            {
                button = _negativeButton;
            }

            // Focusable is forced on first, since Keyboard.Focus cannot move focus to an element
            // that is not focusable.
            button.Focusable = true;
            Keyboard.Focus(button);
        }
    }
}
