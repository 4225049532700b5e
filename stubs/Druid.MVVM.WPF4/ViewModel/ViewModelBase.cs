// Stand-in for the Druid.MVVM.WPF4 library's view model base (over MvvmLight's): it ties a view
// model to its view and turns the view's Loaded and a window's Closing/Closed into the view
// model's lifecycle calls.
using Druid.MVVM.WPF4.Events;
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using System;
using System.Windows;

namespace Druid.MVVM.WPF4.ViewModel
{
    public interface IViewModel
    {
        IView View { get; }
        void Initialise(IView view);
        void Initialise<A>(IView view, A args);
        void Refresh();
        void CheckViewCanBeShown(Action<bool> resultAction);
        void OnClosing(Action<bool> closingAction);
        void OnClosed();
        event EventHandler<RequestCloseEventArgs> RequestClose;
    }

    public class ViewLoadedEventArgs : EventArgs
    {
        public ViewLoadedEventArgs(IView view)
        {
            View = view;
        }

        public IView View { get; }
    }

    public abstract class ViewModelBase : GalaSoft.MvvmLight.ViewModelBase, IViewModel
    {
        protected IView _view;
        private readonly INavigationService _navigationService;
        private bool _isBusy;
        private bool _isLoaded;

        public ViewModelBase()
        {
        }

        public ViewModelBase(INavigationService ns)
        {
            _navigationService = ns;
        }

        public event EventHandler<RequestCloseEventArgs> RequestClose;

        protected INavigationService NavigationService => _navigationService;

        public IView View => _view;

        public bool IsBusy
        {
            get { return _isBusy; }
            set { Set(() => IsBusy, ref _isBusy, value); }
        }

        public virtual void Refresh()
        {
        }

        /// <summary>
        /// Binds the view to this view model and follows its lifecycle.
        /// </summary>
        public virtual void Initialise(IView view)
        {
            _view = view;
            if (view != null)
            {
                view.DataContext = this;
                AttachView(view);
            }
        }

        public virtual void Initialise<A>(IView view, A args)
        {
            Initialise(view);
        }

        private void AttachView(IView view)
        {
            if (view is FrameworkElement element)
            {
                // A view shown again (a shell page coming back) loads again and is activated again.
                element.Loaded += (s, e) =>
                {
                    if (!_isLoaded)
                    {
                        _isLoaded = true;
                        OnViewLoaded(new ViewLoadedEventArgs(view));
                    }
                    OnViewActivated();
                };
            }
            if (view is Window window)
            {
                window.Closing += (s, e) =>
                {
                    bool close = false;
                    OnClosing(c => close = c);
                    e.Cancel = !close;
                };
                window.Closed += (s, e) => OnClosed();
            }
        }

        public virtual void CheckViewCanBeShown(Action<bool> resultAction)
        {
            resultAction(true);
        }

        public virtual void OnClosing(Action<bool> closingAction)
        {
            closingAction(true);
        }

        public virtual void OnClosed()
        {
        }

        protected virtual void OnViewLoaded(ViewLoadedEventArgs e)
        {
        }

        protected virtual void OnViewActivated()
        {
        }

        /// <summary>
        /// Asks the host to close the view; a window view with no host listening closes itself.
        /// </summary>
        protected void OnRequestClose(Action<bool> closedAction)
        {
            if (RequestClose != null)
                RequestClose(this, new RequestCloseEventArgs(closedAction));
            else
                CloseWindow(closedAction);
        }

        private void CloseWindow(Action<bool> closedAction)
        {
            bool closed = false;
            if (_view is Window window)
            {
                EventHandler onClosed = (s, e) => closed = true;
                window.Closed += onClosed;
                window.Close();
                window.Closed -= onClosed;
            }
            closedAction(closed);
        }
    }
}
