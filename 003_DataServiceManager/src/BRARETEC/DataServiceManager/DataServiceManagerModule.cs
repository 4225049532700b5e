/*
 * The data service manager module: its pages (server and version, data service, proxy) and the
 * view models and views it registers when it starts.
 */
using BRARETEC.DataServiceManager.Properties;
using BRARETEC.DataServiceManager.View;
using BRARETEC.DataServiceManager.ViewModel;
using BRARETEC.Module.Core;
using Druid.MVVM.WPF4.Services;
using System.Collections.Generic;

namespace BRARETEC.DataServiceManager
{
    /// <summary>
    /// It overrides neither the width, height nor OnActivated, so ModuleBase supplies those.
    /// </summary>
    public class DataServiceManagerModule : ModuleBase
    {
        public DataServiceManagerModule(IViewModelLocator locator) : base(locator)
        {
        }

        /// <summary>
        /// The /m: argument is matched against this value, ignoring case, at console start-up.
        /// </summary>
        public override string ID => "DataServiceManager";

        public override string Title => Resources.DSM_Module_Title;

        /// <summary>
        /// The resource text is parsed with the current culture on every read, and a non-numeric
        /// value throws.
        /// </summary>
        public override double MinimumWidth => double.Parse(Resources.MinWidth);

        public override double MinimumHeight => double.Parse(Resources.MinHeight);

        /// <summary>
        /// Builds a new list on each read. The first entry is the view shown when this module opens
        /// at start-up.
        /// </summary>
        public override IEnumerable<ViewMeta> ViewMetaData => new List<ViewMeta>
        {
            new ViewMeta { Title = Resources.View_ServerAndVersionTitle, ViewModelType = typeof(ServerAndVersionViewModel) },
            new ViewMeta { Title = Resources.View_DataServiceManagerTitle, ViewModelType = typeof(DataServiceManagerViewModel) },
            new ViewMeta { Title = Resources.View_ProxySettingsTitle, ViewModelType = typeof(ProxySettingsViewModel) },
        };

        /// <summary>
        /// Each view model type listed in ViewMetaData must be registered here, because ShowView
        /// resolves it by that type.
        /// </summary>
        public override void RegisterViewModels(IViewModelLocator locator, INavigationService ns)
        {
            locator.Register<ServerAndVersionViewModel, ServerAndVersionView>();
            locator.Register<DataServiceManagerViewModel, DataServiceManagerView>();
            locator.Register<ProxySettingsViewModel, ProxySettingsView>();
        }
    }
}
