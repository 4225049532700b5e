/*
 * Code-behind for the settings control, which only loads its XAML content when it is constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : Druid.MVVM.WPF4.View.BaseUserControl
    {
        public SettingsView()
        {
            this.InitializeComponent();
        }
    }
}
