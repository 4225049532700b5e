/*
 * Settings edited through the configuration class; each member's name is written as its setting
 * element's name attribute.
 */
using System.Runtime.InteropServices;

namespace Sage.SData.Service.Config
{
	[ComVisible(true)]
	public enum Setting
	{
		EnableBasicAuthentication,
		IPAddress,
		EnableSSL,
		Port,
		EnableStandardPort,
		SSLPort,
		EnableSSLPort,
		CertificateLookupValue,
		CertificateLookupType,
		EndPointLocation
	}
}
