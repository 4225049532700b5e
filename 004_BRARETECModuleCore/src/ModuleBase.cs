/*
 * Provides the shared base for application modules. It keeps the view-model locator handed to the
 * constructor and tracks a lifecycle state that only the virtual hooks in this class change. It
 * also records the view and view model last shown. The host drives the hooks (starting, started,
 * activated, deactivating or deactivated, closing, closed). Subclasses must call the base
 * implementations, or ModuleState and IsStarted stop following the lifecycle.
 */
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.View;
using Druid.MVVM.WPF4.ViewModel;
using System;
using System.Collections.Generic;

namespace BRARETEC.Module.Core
{
    public abstract class ModuleBase : IAMCModule
    {
        private IViewModelLocator _locator;
        private ModuleStateEnum _moduleState;
        private IViewModel _activeViewModel;
        public ViewMeta _activeView;

        #region Constructor

        /// <summary>
        /// The stored locator is only exposed to subclasses through Locator. OnStarting receives
        /// its own locator argument, and that one is what RegisterViewModels gets.
        /// </summary>
        public ModuleBase(IViewModelLocator locator)
        {
            _locator = locator;
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Each concrete module must supply its own identifier.
        /// </summary>
        public abstract String ID { get; }
        protected IViewModelLocator Locator => _locator;

        /// <summary>
        /// The title and sizing properties below default to empty or zero until a subclass
        /// overrides them.
        /// </summary>
        public virtual string Title
        {
            get { return string.Empty; }
        }

        public virtual bool SizeToContent
        {
            get { return false; }
        }

        public virtual double ModuleWidth
        {
            get { return 0;}
        }
        public virtual double ModuleHeight
        {
            get { return 0; }
        }

        public virtual double MinimumWidth
        {
            get { return 0; }
        }
        public virtual double MinimumHeight
        {
            get { return 0; }
        }

        /// <summary>
        /// Each concrete module must describe the views it offers.
        /// </summary>
        public abstract IEnumerable<ViewMeta> ViewMetaData { get; }

        #endregion Properties

        /// <summary>
        /// Called when the module is being closed.
        /// The default behaviour is to allow the close
        /// </summary>
        /// <param name="e"></param>
        public virtual void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            ModuleState = ModuleStateEnum.Closing;
        }

        /// <summary>
        /// Called when module is starting
        /// </summary>
        /// <param name="locator"></param>
        /// <param name="ns"></param>
        public virtual void OnStarting(IViewModelLocator locator, INavigationService ns)
        {
            ModuleState = ModuleStateEnum.Starting;
            // The state is already Starting when view models are registered, so overrides of
            // RegisterViewModels can see it.
            RegisterViewModels(locator, ns);
        }

        public virtual void OnStarted()
        {
            // IsStarted becomes true only here and is cleared only by OnClosed.
            IsStarted = true;
        }
        public bool IsStarted { get; private set; }

        /// <summary>
        /// Called when the module has been activated.
        /// </summary>
        public virtual void OnActivated(INavigationService ns)
        {
            ModuleState = ModuleStateEnum.Activated;
        }

        /// <summary>
        /// Called when the module is about to be deactivated.
        /// </summary>
        /// <param name="e"></param>
        public virtual void OnDeactivating(System.ComponentModel.CancelEventArgs e)
        {
            ModuleState = ModuleStateEnum.Deactivated;
        }

        /// <summary>
        /// Called when the module has been deactivated.
        /// </summary>
        public virtual void OnDeactivated()
        {
            ModuleState = ModuleStateEnum.Deactivated;
        }

        /// <summary>
        /// Called when the module is closed
        /// </summary>
        public virtual void OnClosed()
        {
            ModuleState = ModuleStateEnum.Closed;
            IsStarted = false;
        }

        /// <summary>
        /// The setter is private, so subclasses can change the state only by calling these base
        /// hooks.
        /// </summary>
        public ModuleStateEnum ModuleState
        {
            get { return _moduleState; }
            private set { _moduleState = value; }
        }
        public virtual void RegisterViewModels(IViewModelLocator locator, INavigationService ns)
        { }

        /// <summary>
        /// The view model is handed to the navigation service first; the active view and view model
        /// are recorded after that call returns. The method always reports success.
        /// </summary>
        public virtual bool ShowView(INavigationService ns, ViewMeta view, IViewModel viewModel)
        {
            ns.ShowViewModel(viewModel, null, true, false);
            _activeViewModel = viewModel;
            _activeView = view;
            return true;
        }

        public IViewModel ActiveViewModel => _activeViewModel;
        public ViewMeta ActiveView => _activeView;
    }
}
