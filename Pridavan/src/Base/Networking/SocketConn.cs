/*
 * Abstract socket connection that runs a continuous asynchronous receive loop. Receive(handler)
 * stores the callback and posts BeginReceiveFrom. Each completion passes the sender, a VDataBuffer
 * of the bytes read and the UTC time to the handler, then posts the next receive while mReceiving
 * is set, until a stream socket reads 0 bytes because its peer closed. Subclasses must create
 * mSocket before Receive is called, and disposing clears mReceiving so no further receive is
 * posted.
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
                byte[] buff = (byte[])result.AsyncState;

                if (mHandler != null)
                {
                    VDataBuffer payload = new VDataBuffer(buff, read);
                    try
                    {
                        mHandler(remote, payload, DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        // A failing handler loses only this read, so the loop goes on.
                        LOG.ERROR("Failed to handle data received from socket", ex);
                    }
                }

                if (mReceiving && (read > 0 || mSocket.SocketType == SocketType.Dgram))
                {
                    Receive();
                }
            }
            catch (Exception ex)
            {
                LOG.ERROR("Failed to receive from socket", ex);

                // On a datagram socket a reset only reports that an earlier send found no
                // listener, so receiving goes on. Any other failure ends the loop.
                if (mReceiving && mSocket.SocketType == SocketType.Dgram && (ex as SocketException)?.SocketErrorCode == SocketError.ConnectionReset)
                {
                    try
                    {
                        Receive();
                    }
                    catch (Exception again)
                    {
                        LOG.ERROR("Failed to receive from socket", again);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            mReceiving = false;
        }
    }
}
