/*
 * Describes one navigable view: its title, help identifiers, the view-model type and an optional
 * list of nested views.
 */
using Druid.MVVM.WPF4.View;
using Druid.MVVM.WPF4.ViewModel;
using System;
using System.Collections.Generic;

namespace BRARETEC.Module.Core
{
    public class ViewMeta
    {
        public ViewMeta()
        {
        }

        public string Title { get; set; }
        public int WebHelpID { get; set; }
        public int HelpID { get; set; }
        public Type ViewModelType { get; set; }
        public List<ViewMeta> SubViews { get; set; }
        /// <summary>
        /// False both when SubViews is null and when it is empty.
        /// </summary>
        public bool HasSubViews => SubViews != null && SubViews.Count > 0;
    }
}
