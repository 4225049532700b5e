// Stand-in for the accounts data service client library's control service: starts, stops and
// queries the data service through teldaLix's ControlClient, and keeps the server, version and
// status the console's pages hand to each other.
using AccountsAdminDataService.Model;
using AccountsAdminService.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using teldaLix;

namespace AccountsAdminService
{
    public class AccountsAdminControlService : IAccountsAdminControlService
    {
        private readonly ControlClient _client = new ControlClient();
        private string _selectedServer = string.Empty;
        private int _version;
        private bool _connected;
        private int _status;

        public string GetSelectedServer() => _selectedServer;

        public void SetSelectedServer(string server) => _selectedServer = server;

        public ServiceResultMessageEnum Connect(string server, int version, string appName)
        {
            var result = Results.From(_client.Connect(server, appName));
            if (result == ServiceResultMessageEnum.Success)
            {
                _version = version;
                _connected = true;
            }
            return result;
        }

        public int GetServiceVersion() => _version;

        public bool IsControlServiceConnected() => _connected;

        public void SetControlServiceConnected(bool connected) => _connected = connected;

        public ServiceResultMessageEnum GetServerStatus(string server, out ServiceStatusEnum status)
        {
            ServiceStatus serviceStatus = ServiceStatus.Unknown;
            var result = Results.From(_client.GetDataServiceStatus(server, ref serviceStatus));
            status = result == ServiceResultMessageEnum.Success
                ? (ServiceStatusEnum)Enum.Parse(typeof(ServiceStatusEnum), serviceStatus.ToString())
                : ServiceStatusEnum.Unknown;
            return result;
        }

        public int GetServiceStatus() => _status;

        public void SetServiceStatus(int status) => _status = status;

        public ServiceResultMessageEnum Start(string server) => Requested(Results.From(_client.StartDataService(server)), ServiceStatusEnum.Starting);

        public ServiceResultMessageEnum Shutdown(string server) => Requested(Results.From(_client.ShutdownDataService(server)), ServiceStatusEnum.Stopping);

        // A request the service took leaves it starting or stopping until a status query sees it settle.
        private ServiceResultMessageEnum Requested(ServiceResultMessageEnum result, ServiceStatusEnum status)
        {
            if (result == ServiceResultMessageEnum.Success)
                _status = (int)status;
            return result;
        }

        public List<UserItem> GetConnectedUsers(string server, out ServiceResultMessageEnum result)
        {
            var users = new List<User>();
            result = Results.From(_client.GetConnectedUsers(server, ref users));
            return users.Select(Results.ToUserItem).ToList();
        }
    }
}
