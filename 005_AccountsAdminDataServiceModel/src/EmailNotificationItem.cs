/*
 * Row model for one notification e-mail address, set through the base class's Set helper.
 */
namespace AccountsAdminDataService.Model
{
    public class EmailNotificationItem : ModelItemBase
    {
        private string _emailAddress;
        public string EmailAddress
        {
            get { return _emailAddress; }
            set { Set(() => EmailAddress, ref _emailAddress, value); }
        }
    }
}
