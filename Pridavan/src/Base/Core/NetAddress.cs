/*
 * IPEndPoint subclass that adds constructors from strings, integers and other endpoints, an
 * address:port form of ToString, and static helpers for local adapters. GetLocalInterfaces walks
 * the system's adapters and builds NetInterface records. Each record holds the adapter's IPv4
 * unicast and gateway addresses as NetAddress values with port 0. GetPrimaryInterface picks one of
 * those records by adapter name, and IsBroadcast judges an address by its last octet alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Pridavan.Base.Core
{
    public class NetAddress : IPEndPoint
    {
        /// <summary>
        /// Every constructor first passes zeros to the base constructor and then sets Address and
        /// Port through Initialise, because IPEndPoint has no parameterless constructor.
        /// </summary>
        public NetAddress(IPEndPoint ep)
            : base(0, 0)
        {
            Initialise(ep.Address, ep.Port);
        }

        public NetAddress()
            : base(0, 0)
        {
        }

        public NetAddress(ulong addr, int port)
            : base(0, 0)
        {
            Initialise(new IPAddress((long)addr), port);
        }

        public NetAddress(ulong addr)
            : this(addr, 0)
        {
        }

        /// <summary>
        /// Splits the text on ':'. One colon gives an address and a port, so a trailing ":5000"
        /// yields port 5000. No colon gives port 0. Any other number of parts, including IPv6 text,
        /// throws ArgumentException, and parse errors from IPAddress.Parse or int.Parse propagate
        /// unchanged.
        /// </summary>
        public NetAddress(string addrAndPort)
            : this(0ul, 0)
        {
            string[] parts = addrAndPort.Split(':');
            if (parts.Length == 1)
            {
                Initialise(IPAddress.Parse(parts[0]), 0);
            }
            else if (parts.Length == 2)
            {
                Initialise(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            }
            else
            {
                throw new ArgumentException("Invalid address format!", "addrAndPort");
            }
        }

        public NetAddress(string addr, ushort port)
            : base(0, 0)
        {
            Initialise(IPAddress.Parse(addr), port);
        }

        public NetAddress(string addr, int port)
            : base(0, 0)
        {
            Initialise(IPAddress.Parse(addr), port);
        }

        public NetAddress(IPAddress addr, ushort port)
            : base(0, 0)
        {
            Initialise(addr, port);
        }

        public NetAddress(IPAddress addr, int port)
            : base(0, 0)
        {
            Initialise(addr, port);
        }

        /// <summary>
        /// Uses IPAddress.Any, so the endpoint covers all local IPv4 addresses on the given port.
        /// </summary>
        public NetAddress(int port)
            : base(0, 0)
        {
            Initialise(IPAddress.Any, port);
        }

        private void Initialise(IPAddress addr, int port)
        {
            this.Address = addr;
            this.Port = port;
        }

        /// <summary>
        /// A port of 0 or less prints the address alone, so addresses built without a port render
        /// without a trailing colon.
        /// </summary>
        public override string ToString()
        {
            if (this.Port > 0)
            {
                return string.Format("{0}:{1}", this.Address.ToString(), this.Port.ToString());
            }
            else
            {
                return this.Address.ToString();
            }
        }

        /// <summary>
        /// Returns null when no network is available or no adapter qualifies. Otherwise it returns
        /// the first adapter, in enumeration order, whose name starts with either connection
        /// prefix, and failing that the first qualifying adapter.
        /// </summary>
        public static NetInterface GetPrimaryInterface()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
                return null;

            var interfaces = NetAddress.GetLocalInterfaces();
            if (interfaces.Count >= 1)
            {
                foreach (NetInterface ni in interfaces)
                {
                    if (ni.Name.StartsWith("Local Area Connection"))
                        return ni;

                    if (ni.Name.StartsWith("Wireless Network Connection"))
                        return ni;
                }

                return interfaces[0];
            }

            return null;
        }

        public static List<NetInterface> GetLocalInterfaces()
        {
            List<NetInterface> list = new List<NetInterface>();

            //get the information about local interfaces:            
            foreach (NetworkInterface inter
                        in NetworkInterface.GetAllNetworkInterfaces()
                    )
            {
                // Only adapters that are up and whose type is Ethernet or GigabitEthernet are
                // reported.
                if (inter.OperationalStatus == OperationalStatus.Up)
                {
                    if ((inter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        || (inter.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                        )
                    {
                        NetInterface ni = new NetInterface();
                        ni.Name = inter.Name;
                        ni.Description = inter.Description;
                        ni.Addresses = new List<NetAddress>();
                        ni.Gateways = new List<NetAddress>();
                        // The record is added before its lists are filled, so an adapter with no
                        // qualifying IPv4 address still appears, with an empty Addresses list.
                        list.Add(ni);

                        // get the network interface properties
                        var props = inter.GetIPProperties();
                        foreach (UnicastIPAddressInformation unip in props.UnicastAddresses)
                        {
                            // Keeps only IPv4 unicast addresses in the Preferred
                            // duplicate-detection state, so tentative, duplicate or deprecated
                            // addresses and all IPv6 addresses are skipped.
                            if (unip.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred
                                && unip.Address.AddressFamily == AddressFamily.InterNetwork
                                )
                            {
                                ni.Addresses.Add(new NetAddress(unip.Address, 0));
                            }
                        }

                        foreach (GatewayIPAddressInformation gw in props.GatewayAddresses)
                        {
                            if (gw.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ni.Gateways.Add(new NetAddress(gw.Address, 0));
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Treats any address whose fourth byte is 255 as broadcast, whatever its subnet mask. An
        /// address ending in 255 returns true and one ending in 254 returns false.
        /// </summary>
        public static bool IsBroadcast(NetAddress addr)
        {
            return addr.Address.GetAddressBytes()[3] == 0xFF;
        }
    }
}
