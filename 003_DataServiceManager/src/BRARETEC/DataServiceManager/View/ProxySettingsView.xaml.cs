/*
 * Code-behind for the ProxySettings page, which only loads its XAML content when constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.DataServiceManager.View
{
    /// <summary>
    /// Interaction logic for ProxySettingsView.xaml
    /// </summary>
    public partial class ProxySettingsView : BaseUserControl
    {
        public ProxySettingsView()
        {
            this.InitializeComponent();
        }
    }
}
