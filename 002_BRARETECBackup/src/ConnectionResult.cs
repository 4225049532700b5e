/*
 * Pairs a service result status with a server name.
 */
using AccountsAdminService.Interfaces;

namespace BRARETEC.Backup
{
    internal class ConnectionResult
    {
        public ServiceResultMessageEnum Result { get; set; }
        public string Server { get; set; }
    }
}
