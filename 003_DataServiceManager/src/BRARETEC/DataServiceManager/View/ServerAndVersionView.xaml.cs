/*
 * Code-behind for the ServerAndVersion page, which only loads its XAML content when constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.DataServiceManager.View
{
    /// <summary>
    /// Interaction logic for ServerAndVersionView.xaml
    /// </summary>
    public partial class ServerAndVersionView : BaseUserControl
    {
        public ServerAndVersionView()
        {
            this.InitializeComponent();
        }
    }
}
