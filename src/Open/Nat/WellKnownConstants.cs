/*
 * Fixed SSDP multicast addresses and a fixed NAT-PMP gateway endpoint.
 */
using System.Net;

namespace Open.Nat
{
	internal static class WellKnownConstants
	{
		#region SSDP

		public static IPAddress IPv4MulticastAddress = IPAddress.Parse("239.255.255.250");
		
		public static IPAddress IPv6LinkLocalMulticastAddress = IPAddress.Parse("FF02::C");
		
		public static IPAddress IPv6LinkSiteMulticastAddress = IPAddress.Parse("FF05::C");
		
		#endregion


		#region NAT-PMP

		/// <summary>
		/// 5351 is the standard NAT-PMP port; the gateway address is hard-coded here, not
		/// discovered.
		/// </summary>
		public static IPEndPoint NatPmpEndPoint = new IPEndPoint(IPAddress.Parse("192.168.0.1"), 5351);
		
		#endregion
	}
}
