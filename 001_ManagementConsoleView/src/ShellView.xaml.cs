/*
 * Shell window that hosts a child view inside its content control and saves the default settings
 * when it closes.
 */
using System.Windows.Controls;

#region Using Directives

using Druid.MVVM.WPF4.View;

#endregion

namespace ManagementConsole.View
{
    /// <summary>
    /// Interaction logic for ShellView.xaml
    /// </summary>
    public partial class ShellView : BaseWindow
    {
        public ShellView()
        {
            this.InitializeComponent();
        }

        public override void ShowChild(Druid.MVVM.WPF4.View.IView view)
        {
            // A null view or one that is not a ContentControl is ignored, leaving the current
            // content unchanged.
            if (view != null && view is ContentControl)
                this.cc.Content = (view as ContentControl);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            Properties.Settings.Default.Save();
            base.OnClosed(e);
        }
    }
}
