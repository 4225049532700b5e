/*
 * Code-behind for the DataServiceManager page, which only loads its XAML content when constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.DataServiceManager.View
{
    /// <summary>
    /// Interaction logic for DataServiceManagerView.xaml
    /// </summary>
    public partial class DataServiceManagerView : BaseUserControl
    {
        public DataServiceManagerView()
        {
            this.InitializeComponent();
        }
    }
}
