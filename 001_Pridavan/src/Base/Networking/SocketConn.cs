/*
 * Abstract socket connection that runs a continuous asynchronous receive loop. Receive(handler)
 * stores the callback and posts BeginReceiveFrom. Each completion passes the sender, a VDataBuffer
 * of the bytes read and the UTC time to the handler, then posts the next receive while mReceiving
 * is set. Subclasses must create mSocket before Receive is called, and disposing clears mReceiving
 * so no further receive is posted.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Pridavan.Base.Core;
using Pridavan.Base.Logging;

namespace Pridavan.Base.Networking
{
    public abstract class SocketConn : BaseConn
    {
        // Members
        protected Socket mSocket = null;
        protected bool mReceiveRunning = false;
        private VDataHandler mHandler;
        private bool mReceiving;

        public SocketConn(String name)
            : base(name)
        {
        }

        public void Receive(VDataHandler handler)
        {
            this.mHandler = handler;

            mReceiving = true;
            Receive();
        }

        private void Receive()
        {
            // A fresh 2048-byte buffer for each receive keeps each VDataBuffer given to the
            // handler valid after the next read begins.
            byte[] buffer = new byte[2048];

            EndPoint remote = new IPEndPoint(IPAddress.Any,0);

            // Start the receiving
            mReceiving = true;
            mSocket.BeginReceiveFrom( buffer, 0, buffer.Length, SocketFlags.None, ref remote, new AsyncCallback(EndReceiveFrom), buffer);
        }

        private void EndReceiveFrom(IAsyncResult result)
        {
            try
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int read = mSocket.EndReceiveFrom(result, ref remote);
                byte[] buff = ((byte[])result.AsyncState) as byte[];

                if (mHandler != null)
                {
                    VDataBuffer payload = new VDataBuffer(buff, read);
                    mHandler(remote, payload, DateTime.UtcNow);
                }

                if (mReceiving)
                {
                    Receive();
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including one thrown by the handler, ends the loop, because no
                // further receive is posted.
                LOG.ERROR("Failed to receive from socket", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            mReceiving = false;
        }
    }
}
