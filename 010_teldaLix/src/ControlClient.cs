/*
 * Wraps the service-control exports of the same native library. Each method takes the host name,
 * copies it into an ANSI buffer, frees that buffer after the native call and maps the return code
 * with AdminClient.ToServiceCallResult. Apart from the callback delegate, the only state it holds
 * is the user list filled during GetConnectedUsers, and it takes no lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace teldaLix
{
  public class ControlClient
  {
    [DllImport(@"sg50AdminDll.dll")]
    static extern int ControlShutdownDataService(IntPtr host);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int ControlStartDataService(IntPtr host);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int ControlGetServiceStatus(IntPtr host, ref UInt32 serviceStatus);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int ControlGetConnectedUsers(IntPtr host, IntPtr callback);
    [DllImport(@"sg50AdminDll.dll")]
    static extern int ControlConnect(IntPtr host, IntPtr appName);

    private delegate void GetUsersDelegate(UInt32 id, string username, string ip, string loginTime, string company);

    /// <summary>
    /// Kept in a field so the delegate behind the function pointer given to native code stays alive
    /// as long as the client does.
    /// </summary>
    GetUsersDelegate _GetUsersDelegate;

    public ControlClient()
    {
      _GetUsersDelegate = new GetUsersDelegate(GetUsersCallback);
    }

    public ServiceCallResult Connect(string host, string appName)
    {
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      IntPtr pAppName = Marshal.StringToHGlobalAnsi(appName);

      int result = ControlConnect(pHost, pAppName);

      Marshal.FreeHGlobal(pHost);
      Marshal.FreeHGlobal(pAppName);

      return (AdminClient.ToServiceCallResult(result));
    }

    public ServiceCallResult ShutdownDataService(string host)
    {
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      int result = ControlShutdownDataService(pHost);
      Marshal.FreeHGlobal(pHost);
      return (AdminClient.ToServiceCallResult(result));
    }

    public ServiceCallResult StartDataService(string host)
    {
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      int result = ControlStartDataService(pHost);
      Marshal.FreeHGlobal(pHost);
      return (AdminClient.ToServiceCallResult(result));
    }

    /// <summary>
    /// status is set even when the call fails. uStatus starts at 0, so if the native side leaves it
    /// unwritten the result is Unknown; a value of 4 gives Running.
    /// </summary>
    public ServiceCallResult GetDataServiceStatus(string host, ref ServiceStatus status)
    {
      UInt32 uStatus = 0;
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      int result = ControlGetServiceStatus(pHost, ref uStatus);
      Marshal.FreeHGlobal(pHost);
      status = (ServiceStatus)uStatus;
      return (AdminClient.ToServiceCallResult(result));
    }

    private List<User> _users = new List<User>();

    /// <summary>
    /// users is cleared first, so a failed call leaves it empty. On Success it is replaced by a new
    /// list copied from _users, so the caller never shares the internal list.
    /// </summary>
    public ServiceCallResult GetConnectedUsers(string host, ref List<User> users)
    {
      users.Clear();
      _users.Clear();
      IntPtr pCallback = Marshal.GetFunctionPointerForDelegate(_GetUsersDelegate);
      IntPtr pHost = Marshal.StringToHGlobalAnsi(host);
      int result = ControlGetConnectedUsers(pHost, pCallback);
      Marshal.FreeHGlobal(pHost);
      ServiceCallResult expectedResult = AdminClient.ToServiceCallResult(result);
      if (expectedResult == ServiceCallResult.Success)
      {
        users = new List<User>(_users);
      }
      return (expectedResult);
    }

    /// <summary>
    /// Called by ControlGetConnectedUsers with user rows. The ip string is stored in Client, and
    /// every field of the local struct must be set before it is added.
    /// </summary>
    private void GetUsersCallback(UInt32 id, string username, string ip, string loginTime, string company)
    {
      User user;
      user.Id = id;
      user.UserName = username;
      user.Client = ip;
      user.LoginTime = loginTime;
      user.CompanyName = company;
      _users.Add(user);
    }

  }
}
