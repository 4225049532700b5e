/*
 * Code-behind for the overview control, which only loads its XAML content when constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for OverviewView.xaml
    /// </summary>
    public partial class OverviewView : BaseUserControl
    {
        public OverviewView()
        {
            this.InitializeComponent();
        }
    }
}
