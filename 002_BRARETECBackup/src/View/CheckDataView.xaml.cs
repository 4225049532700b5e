/*
 * Code-behind for the health logs list, which only loads its XAML content when constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for CheckDataView.xaml
    /// </summary>
    public partial class CheckDataView : BaseUserControl
    {
        public CheckDataView()
        {
            this.InitializeComponent();
        }
    }
}
