/*
 * Lists the IPv4 and IPv6 addresses of the machine's network interfaces. Three public queries, for
 * unicast, DNS and gateway addresses, share one filtering routine and differ only in which
 * addresses they extract.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Open.Nat
{
	internal class IPAddressesProvider : IIPAddressesProvider
	{
		public IEnumerable<IPAddress> UnicastAddresses()
		{
			return IPAddresses(p => p.UnicastAddresses.Select(x => x.Address));
		}

		public IEnumerable<IPAddress> DnsAddresses()
		{
			return IPAddresses(p => p.DnsAddresses);
		}

		public IEnumerable<IPAddress> GatewayAddresses()
		{
			return IPAddresses(p => p.GatewayAddresses.Select(x => x.Address));
		}

		private static IEnumerable<IPAddress> IPAddresses(Func<IPInterfaceProperties, IEnumerable<IPAddress>> ipExtractor)
		{ 
			// Keeps interfaces whose status is Up or Unknown, reads each one's IP properties once,
			// and passes only InterNetwork and InterNetworkV6 addresses. The interface list is
			// read at call time, but the filtering runs only when the result is enumerated.
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up || networkInterface.OperationalStatus == OperationalStatus.Unknown)
				.Select(networkInterface => new { networkInterface, properties = networkInterface.GetIPProperties() })
				.SelectMany(a => ipExtractor(a.properties), (a, address) => new { a, address })
				.Where(a => a.address.AddressFamily == AddressFamily.InterNetwork 
					|| a.address.AddressFamily == AddressFamily.InterNetworkV6)
				.Select(a => a.address);
		}
	}
}
