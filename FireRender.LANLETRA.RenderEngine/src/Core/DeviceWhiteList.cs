using System;
using System.Linq;

namespace FireRender.LANLETRA.RenderEngine.Core
{
	/// <summary>
	/// Name fragments of the certified render devices; a device whose name contains one of them,
	/// in any case, is white listed.
	/// </summary>
	public static class DeviceWhiteList
	{
		private static readonly string[] CertifiedNames = { "FirePro", "Pro W", "Vega", "RX ", "Quadro" };

		public static bool IsDeviceNameWhiteListed(string name)
		{
			return name != null && CertifiedNames.Any(n => name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0);
		}
	}
}
