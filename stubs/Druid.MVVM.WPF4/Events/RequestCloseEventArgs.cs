// Stand-in for the Druid.MVVM.WPF4 library's close request: a view model asking its host to close
// its view, with the action told whether it closed.
using System;

namespace Druid.MVVM.WPF4.Events
{
    public class RequestCloseEventArgs : EventArgs
    {
        public RequestCloseEventArgs(Action<bool> closedAction)
        {
            ClosedAction = closedAction;
        }

        public Action<bool> ClosedAction { get; }
    }
}
