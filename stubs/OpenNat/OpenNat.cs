// Stand-in for Open.NAT's public classes (Open.Nat.NatDiscoverer, NatDevice, Mapping): the work is handed on to the Mono.Nat package.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Open.Nat
{
    [Flags]
    public enum PortMapper
    {
        Pmp = 1,
        Upnp = 2,
    }

    public enum Protocol
    {
        Tcp,
        Udp,
    }

    /// <summary>
    /// A port mapping to ask a NAT device for. After NatDevice.CreatePortMapAsync, PublicPort is
    /// the port the device actually opened.
    /// </summary>
    public class Mapping
    {
        public Mapping(Protocol protocol, int privatePort, int publicPort, string description)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Description = description;
        }

        public Protocol Protocol { get; }

        public int PrivatePort { get; }

        public int PublicPort { get; internal set; }

        public string Description { get; }
    }

    /// <summary>
    /// Finds a UPnP or NAT-PMP device on the local network through Mono.Nat's discovery.
    /// </summary>
    public class NatDiscoverer
    {
        private static readonly object sync = new object();
        private static int activeSearches;
        // Mappings made in this process, removed again by ReleaseAll.
        internal static readonly List<KeyValuePair<Mono.Nat.INatDevice, Mono.Nat.Mapping>> createdMappings = new List<KeyValuePair<Mono.Nat.INatDevice, Mono.Nat.Mapping>>();

        /// <summary>
        /// Completes with the first device found that speaks one of the asked protocols; throws
        /// once the token is cancelled before any device answers.
        /// </summary>
        public async Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationTokenSource == null)
            {
                throw new ArgumentNullException(nameof(cancellationTokenSource));
            }

            bool wantUpnp = (portMapper & PortMapper.Upnp) != 0;
            bool wantPmp = (portMapper & PortMapper.Pmp) != 0;
            List<Mono.Nat.NatProtocol> protocols = new List<Mono.Nat.NatProtocol>();
            if (wantUpnp)
            {
                protocols.Add(Mono.Nat.NatProtocol.Upnp);
            }
            if (wantPmp)
            {
                protocols.Add(Mono.Nat.NatProtocol.Pmp);
            }
            if (protocols.Count == 0)
            {
                throw new ArgumentException("At least one port mapper (Upnp or Pmp) is needed.", nameof(portMapper));
            }

            TaskCompletionSource<NatDevice> found = new TaskCompletionSource<NatDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<Mono.Nat.DeviceEventArgs> onDeviceFound = (sender, args) =>
            {
                Mono.Nat.NatProtocol protocol = args.Device.NatProtocol;
                if ((protocol == Mono.Nat.NatProtocol.Upnp && wantUpnp) || (protocol == Mono.Nat.NatProtocol.Pmp && wantPmp))
                {
                    found.TrySetResult(new NatDevice(args.Device));
                }
            };

            CancellationToken token = cancellationTokenSource.Token;
            Mono.Nat.NatUtility.DeviceFound += onDeviceFound;
            try
            {
                using (token.Register(() => found.TrySetException(new OperationCanceledException("The NAT device was not found before the discovery was cancelled.", token))))
                {
                    lock (sync)
                    {
                        if (activeSearches++ == 0)
                        {
                            Mono.Nat.NatUtility.StartDiscovery(protocols.ToArray());
                        }
                    }
                    return await found.Task;
                }
            }
            finally
            {
                Mono.Nat.NatUtility.DeviceFound -= onDeviceFound;
                lock (sync)
                {
                    if (--activeSearches == 0)
                    {
                        Mono.Nat.NatUtility.StopDiscovery();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the port mappings made in this process (waiting a short while for the devices to answer).
        /// </summary>
        public static void ReleaseAll()
        {
            List<KeyValuePair<Mono.Nat.INatDevice, Mono.Nat.Mapping>> mappings;
            lock (createdMappings)
            {
                mappings = new List<KeyValuePair<Mono.Nat.INatDevice, Mono.Nat.Mapping>>(createdMappings);
                createdMappings.Clear();
            }
            if (mappings.Count == 0)
            {
                return;
            }

            List<Task> deletions = new List<Task>();
            foreach (KeyValuePair<Mono.Nat.INatDevice, Mono.Nat.Mapping> entry in mappings)
            {
                try
                {
                    deletions.Add(entry.Key.DeletePortMapAsync(entry.Value));
                }
                catch (Exception)
                {
                    // A device that refuses at once is skipped; the others are still released.
                }
            }
            try
            {
                Task.WaitAll(deletions.ToArray(), TimeSpan.FromSeconds(3));
            }
            catch (AggregateException)
            {
                // A device that failed to delete its mapping leaves it to expire there.
            }
        }
    }

    /// <summary>
    /// A NAT device found by NatDiscoverer, wrapping the Mono.Nat device.
    /// </summary>
    public class NatDevice
    {
        private readonly Mono.Nat.INatDevice device;

        internal NatDevice(Mono.Nat.INatDevice device)
        {
            this.device = device;
        }

        public async Task CreatePortMapAsync(Mapping mapping)
        {
            if (mapping == null)
            {
                throw new ArgumentNullException(nameof(mapping));
            }

            Mono.Nat.Protocol protocol = mapping.Protocol == Protocol.Tcp ? Mono.Nat.Protocol.Tcp : Mono.Nat.Protocol.Udp;
            // Lifetime 0: the protocol's default (indefinite for UPnP, 2 hours for NAT-PMP).
            Mono.Nat.Mapping request = new Mono.Nat.Mapping(protocol, mapping.PrivatePort, mapping.PublicPort, 0, mapping.Description ?? string.Empty);
            Mono.Nat.Mapping created = await device.CreatePortMapAsync(request);
            if (created == null)
            {
                created = request;
            }

            mapping.PublicPort = created.PublicPort;
            lock (NatDiscoverer.createdMappings)
            {
                NatDiscoverer.createdMappings.Add(new KeyValuePair<Mono.Nat.INatDevice, Mono.Nat.Mapping>(device, created));
            }
        }
    }
}
