/*
 * UDP connection that joins one IPv4 multicast group on construction and sends datagrams to that
 * group. Start creates the socket and enables address reuse so several sockets can share the port.
 * It then binds to the local address on the multicast port and adds group membership on that local
 * interface. Receiving uses the inherited SocketConn loop, and Close or disposal closes the
 * socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Pridavan.Base.Core;
using Pridavan.Base.Logging;

namespace Pridavan.Base.Networking
{
    public class MulticastConn : SocketConn
    {
        // Members
        private IPAddress m_mcastAddr = null;
        private IPAddress m_localAddr = null;
        private int m_mcastPort = 0;
        private int m_localPort = 0;
        private MulticastOption m_mcastOption = null;
        private bool m_receiving = false;
        private VDataHandler m_handler = null;

        public MulticastConn(String name, NetAddress mcastAddr, NetAddress localAddr)
            : base(name)
        {
            LOG.DEBUG("Creating MulticastConn {0}",name);
            this.m_mcastAddr = mcastAddr.Address;
            this.m_mcastPort = mcastAddr.Port;
            this.m_localAddr = localAddr.Address;
            this.m_localPort = localAddr.Port;
            this.Start();
        }

        /// <summary>
        /// Send errors are logged and swallowed, so callers get no indication that a send failed.
        /// </summary>
        public void Send(byte[] buff, int offset, int length)
        {
            try
            {
                mSocket.SendTo(buff, offset, length, SocketFlags.None, new IPEndPoint(this.m_mcastAddr, this.m_mcastPort));
            }
            catch (Exception ex)
            {
                LOG.ERROR("Socket SendTo failed", ex);
            }
        }

        public void Close()
        {
            Dispose();
        }

        private void Start()
        {
            try
            {
                mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                // The bind uses the local interface address with the multicast port, so the socket
                // receives datagrams sent to the group's port.
                IPEndPoint local = new IPEndPoint(m_localAddr, m_mcastPort);

                // Reuse the address
                try
                {
                    mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }
                catch (Exception ex)
                {
                    LOG.ERROR("Failed to set socket option, ReuseAddress", ex);
                    throw ex;
                }

                // Bind to the local address
                mSocket.Bind(local);

                // Join the Multicast Group
                m_mcastOption = new MulticastOption(m_mcastAddr, m_localAddr);

                // Membership is requested on the interface given by the local address, so the
                // group is joined through that adapter.
                try
                {
                    mSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, m_mcastOption);
                }
                catch (Exception ex)
                {
                    LOG.ERROR("Failed to set soclet option, AddMembership", ex);
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                // Every setup failure is logged, the socket is closed and the failure rethrown, so
                // the constructor fails and no connection object is returned.
                LOG.ERROR("Faile to start listening on socket", ex);
                if (mSocket != null)
                {
                    mSocket.Close();
                }
                throw ex;
            }
        }

        /// <summary>
        /// Closing the socket completes any pending BeginReceiveFrom with an error, which the
        /// inherited receive loop logs before stopping.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            mSocket.Close();
        }
    }
}
