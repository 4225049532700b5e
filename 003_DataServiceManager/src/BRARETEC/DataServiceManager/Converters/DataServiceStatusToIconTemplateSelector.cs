/*
 * Picks the icon template a view shows for a data service status. XAML sets the four template
 * properties, and WPF calls SelectTemplate with the bound status value.
 */
using System.Windows;
using System.Windows.Controls;

using AccountsAdminService.Interfaces;

namespace BRARETEC.DataServiceManager.Converters {
	/// <summary>
	/// This selector will look at an enum value and return a corresponding
	/// template.
	/// </summary>
	public class DataServiceStatusToIconTemplateSelector : DataTemplateSelector {
		public DataTemplate RunningTemplate { get; set; }

		public DataTemplate StoppedTemplate { get; set; }

		public DataTemplate ErrorTemplate { get; set; }

		public DataTemplate DisconnectedTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container) {
			DataTemplate template = _emptyTemplate;

			// A null item, or a status not matched below, keeps the shared empty template, so no
			// icon content is shown.
			if (item != null) {
				// The cast throws if the bound item is anything other than a ServiceStatusEnum
				// value.
				var status = (ServiceStatusEnum)item;
				switch (status) {
					case ServiceStatusEnum.Disconnected:
						template = this.DisconnectedTemplate;
						break;

					case ServiceStatusEnum.Error:
						template = this.ErrorTemplate;
						break;

					case ServiceStatusEnum.Running:
						template = this.RunningTemplate;
						break;

					case ServiceStatusEnum.Stopped:
						template = this.StoppedTemplate;
						break;
				}
			}

			return template;
		}

		private static readonly DataTemplate _emptyTemplate = new DataTemplate();
	}
}
