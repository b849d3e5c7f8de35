/*
 * Plain record of one local adapter: its name, its description, and its IPv4 unicast and gateway
 * addresses as filled in by NetAddress.GetLocalInterfaces.
 */
using System.Collections.Generic;

namespace Pridavan.Base.Core
{
    public class NetInterface
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public List<NetAddress> Addresses { get; set; }
        public List<NetAddress> Gateways { get; set; }
    }
}
