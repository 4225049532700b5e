/*
 * Code-behind for the e-mail notification control, which only loads its XAML content when it is
 * constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for EmailAddressNotificationView.xaml
    /// </summary>
    public partial class EmailAddressNotificationView : BaseUserControl
    {
        public EmailAddressNotificationView()
        {
            InitializeComponent();
        }
    }
}
