using System.Collections.Generic;
using System.Net;

namespace Open.Nat
{
	/// <summary>
	/// Source of this machine's own, DNS and gateway addresses.
	/// </summary>
	internal interface IIPAddressesProvider
	{
		IEnumerable<IPAddress> UnicastAddresses();

		IEnumerable<IPAddress> DnsAddresses();

		IEnumerable<IPAddress> GatewayAddresses();
	}
}
