/*
 * Messages the data service manager's view models send through the messenger.
 */
namespace BRARETEC.DataServiceManager
{
    public enum MessagesEnum
    {
        ProxySettingsChanged
    }
}
