/*
 * UDP connection bound to a local endpoint with a fixed default remote. Send targets that remote
 * and SendTo targets any given one, while receiving comes from the inherited SocketConn loop.
 */
using System;
using System.Net.Sockets;

using Pridavan.Base.Core;
using Pridavan.Base.Logging;

namespace Pridavan.Base.Networking
{
    public class UdpConn : SocketConn
    {
        // Members
        private NetAddress mLocal;
        private NetAddress mRemote;

        public UdpConn(String name, NetAddress local, NetAddress remote)
            : base(name)
        {
            this.mLocal = local;
            this.mRemote = remote;
            this.mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Turning off exclusive use and turning on reuse lets other sockets bind the same
            // local port. Both options must be set before Bind to take effect.
            this.mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, 0);
            this.mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);

            // Broadcast is enabled when NetAddress.IsBroadcast sees 255 as the remote's last
            // octet, because sending to a broadcast address otherwise fails.
            if (NetAddress.IsBroadcast(this.mRemote))
            {
                this.mSocket.EnableBroadcast = true;
            }

            this.mSocket.Bind(this.mLocal);
        }

        public void Send(byte[] buffer, int offset, int count)
        {
            this.mSocket.SendTo(buffer, offset, count, SocketFlags.None, this.mRemote);
        }

        public void SendTo(NetAddress remote, byte[] buffer, int offset, int count)
        {
            this.mSocket.SendTo(buffer, offset, count, SocketFlags.None, remote);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                this.mSocket.Close();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
