/*
 * Contract a hosted module meets: identity, sizes and view list read by the shell, plus lifecycle
 * calls. The shell starts modules, deactivates the old one before activating another, and forwards
 * window closing and closed.
 */
using Druid.MVVM.WPF4.Services;
using Druid.MVVM.WPF4.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BRARETEC.Module.Core
{
    /// <summary>
    /// A module the console shell hosts: its size, views and lifecycle.
    /// </summary>
    public interface IAMCModule
    {
        String ID { get; }
        string Title { get; }
        bool SizeToContent { get; }
        double ModuleWidth { get; }
        double ModuleHeight { get; }
        double MinimumWidth { get; }
        double MinimumHeight { get; }
        IEnumerable<ViewMeta> ViewMetaData { get; }
        ModuleStateEnum ModuleState { get; }
        bool IsStarted { get; }
        IViewModel ActiveViewModel { get; }
        ViewMeta ActiveView { get; }

        void OnStarting(IViewModelLocator locator, INavigationService ns);
        void OnStarted();
        void OnActivated(INavigationService ns);
        /// <summary>
        /// Setting Cancel refuses the switch and keeps this module active.
        /// </summary>
        void OnDeactivating(CancelEventArgs e);
        void OnDeactivated();
        /// <summary>
        /// Setting Cancel keeps the shell window open.
        /// </summary>
        void OnClosing(CancelEventArgs e);
        void OnClosed();
        bool ShowView(INavigationService ns, ViewMeta view, IViewModel viewModel);
    }
}
