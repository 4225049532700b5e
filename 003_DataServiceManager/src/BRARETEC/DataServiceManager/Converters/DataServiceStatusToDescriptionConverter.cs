using AccountsAdminService.Interfaces;

using Druid.MVVM.WPF4.Converters;

namespace BRARETEC.DataServiceManager.Converters {
	/// <summary>
	/// Describes the connection states.
	/// </summary>
	public class DataServiceStatusToDescriptionConverter : EnumToDescriptionConverter<ServiceStatusEnum> {
	}
}
