/*
 * Code-behind for the backup folder editor window, which only loads its XAML content when it is
 * constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for EditBackupFolderView.xaml
    /// </summary>
    public partial class EditBackupFolderView : BaseWindow
    {
        public EditBackupFolderView()
        {
            InitializeComponent();
        }
    }
}
