/*
 * Reports whether Windows considers the machine connected, by calling InternetGetConnectedState
 * from wininet and discarding the returned connection flags.
 */
using System.Runtime.InteropServices;

namespace BRARETEC.Module.Core.Utils
{
    public class Network
    {
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        public static bool IsConnectedToInternet()
        {
            int desc;
            return InternetGetConnectedState(out desc, 0);
        }
    }
}
