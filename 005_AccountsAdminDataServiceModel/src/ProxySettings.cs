/*
 * Holds proxy options; it does not derive from ModelItemBase, so it has no Id or selection.
 */
namespace AccountsAdminDataService.Model
{
    public class ProxySettings
    {
        public bool UseProxy { get; set; }
        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }
}
