/*
 * Code-behind for the e-mail notification window, which only loads its XAML content when it is
 * constructed.
 */
using Druid.MVVM.WPF4.View;

namespace BRARETEC.Backup.View
{
    /// <summary>
    /// Interaction logic for EmailAddressNotificationWindowView.xaml
    /// </summary>
    public partial class EmailAddressNotificationWindowView : BaseWindow
    {
        public EmailAddressNotificationWindowView()
        {
            InitializeComponent();
        }
    }
}
