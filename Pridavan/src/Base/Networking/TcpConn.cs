/*
 * Stream-socket connection that either connects to a remote IPv4 endpoint in its constructor or
 * wraps a socket that is already connected. It sends byte arrays over the connection, or through
 * SendTo to a given endpoint.
 */
using System;
using System.Net.Sockets;

using Pridavan.Base.Core;

namespace Pridavan.Base.Networking
{
    public class TcpConn : SocketConn
    {
        // Members
        private NetAddress mRemote;

        public TcpConn(String name, NetAddress remote)
            : base(name)
        {
            this.mRemote = remote;
            this.mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Connect blocks until the connection is made and throws on failure, so construction
            // fails when the remote cannot be reached.
            this.mSocket.Connect(this.mRemote);
        }

        /// <summary>
        /// No remote is supplied here, so mRemote is left null for connections built from an
        /// existing socket.
        /// </summary>
        public TcpConn(String name, Socket socket)
            : base(name)
        {
            this.mSocket = socket;
        }

        public void Send(byte[] buffer, int offset, int count)
        {
            this.mSocket.Send(buffer, offset, count, SocketFlags.None);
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
