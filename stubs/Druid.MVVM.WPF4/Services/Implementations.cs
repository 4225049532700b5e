// Stand-in for the Druid.MVVM.WPF4 library's locator and navigation service: view models come
// from the MvvmLight SimpleIoc container (constructor injection), views from the registered view
// type, and shell views are swapped only when the current view model agrees to close.
using Druid.MVVM.WPF4.View;
using Druid.MVVM.WPF4.ViewModel;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Druid.MVVM.WPF4.Services
{
    public class ViewModelLocator : IViewModelLocator
    {
        private readonly Dictionary<Type, Type> _views = new Dictionary<Type, Type>();

        public void Register<TViewModel, TView>() where TViewModel : class, IViewModel where TView : IView, new()
        {
            if (!SimpleIoc.Default.IsRegistered<TViewModel>())
                SimpleIoc.Default.Register<TViewModel>();
            _views[typeof(TViewModel)] = typeof(TView);
        }

        public T Resolve<T>() where T : class
        {
            return SimpleIoc.Default.GetInstance<T>();
        }

        public IView CreateView(IViewModel viewModel)
        {
            return (IView)Activator.CreateInstance(_views[viewModel.GetType()]);
        }
    }

    public class NavigationService : INavigationService
    {
        private readonly BaseWindow _shell;
        private readonly IViewModelLocator _locator;
        private IViewModel _current;

        public NavigationService(BaseWindow shell, IViewModelLocator locator)
        {
            _shell = shell;
            _locator = locator;
            _shell.Closing += (s, e) =>
            {
                bool close = true;
                _current?.OnClosing(c => close = c);
                // A view model that does not answer keeps the shell open.
                e.Cancel = _current != null && !close;
            };
            _shell.Closed += (s, e) => _current?.OnClosed();
        }

        public void ShowViewModel(IViewModel viewModel, object args, bool inShell, bool modal)
        {
            viewModel.CheckViewCanBeShown(canShow =>
            {
                if (!canShow)
                    return;
                if (!inShell)
                {
                    var window = (Window)_locator.CreateView(viewModel);
                    viewModel.Initialise(window as IView, args);
                    window.Owner = _shell;
                    if (modal) window.ShowDialog(); else window.Show();
                    return;
                }
                Action show = () =>
                {
                    if (viewModel.View == null)
                        viewModel.Initialise(_locator.CreateView(viewModel), args);
                    _current = viewModel;
                    _shell.ShowChild(viewModel.View);
                };
                if (_current != null && _current != viewModel)
                    _current.OnClosing(close => { if (close) show(); });
                else
                    show();
            });
        }
    }
}
