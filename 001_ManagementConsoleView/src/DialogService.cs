/*
 * Shows a message in the dialog view with the buttons it asks for, and puts the button pressed
 * into the message's Result.
 */
using System.Windows;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;

namespace ManagementConsole.View
{
    /// <summary>
    /// Builds a fresh DialogView for every call, and ShowDialog blocks until that window closes.
    /// </summary>
    public class DialogService : IDialogService
    {
        public void ShowMessage(IView owner, MessageArgs args)
        {
            // YesNo and YesNoCancel label the positive button "Yes" and show "No", while OK and
            // OKCancel show "OK".
            bool yesNo = args.Buttons == MessageBoxButton.YesNo || args.Buttons == MessageBoxButton.YesNoCancel;
            var dialog = new DialogView { Title = args.Title };
            // The owner is taken from the view itself, else from the window containing it, else
            // from the main window.
            dialog.Owner = owner as Window ?? (owner is DependencyObject d ? Window.GetWindow(d) : null) ?? Application.Current.MainWindow;
            dialog._message.Text = args.Text;
            dialog._positiveButton.Content = yesNo ? "Yes" : "OK";
            dialog._negativeButton.Content = "No";
            dialog._cancelButton.Content = "Cancel";
            dialog._negativeButton.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
            dialog._cancelButton.Visibility = args.Buttons == MessageBoxButton.OKCancel || args.Buttons == MessageBoxButton.YesNoCancel ? Visibility.Visible : Visibility.Collapsed;
            // Result is set only by a button, so closing from the title bar leaves it as it was.
            dialog._positiveButton.Click += (s, e) => { args.Result = yesNo ? MessageResultEnum.Yes : MessageResultEnum.OK; dialog.Close(); };
            dialog._negativeButton.Click += (s, e) => { args.Result = MessageResultEnum.No; dialog.Close(); };
            dialog._cancelButton.Click += (s, e) => { args.Result = MessageResultEnum.Cancel; dialog.Close(); };
            dialog.ShowDialog();
        }
    }
}
