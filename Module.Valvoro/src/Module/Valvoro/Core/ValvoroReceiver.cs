using System;
using System.Text;
using Pridavan.Base.Core;
using Pridavan.Base.Networking;
using Module.Interface;
using Pridavan.Base.Logging;
using System.Net;
using System.Net.Sockets;

namespace Module.Valvoro.Core
{
    /// <summary>
    /// Receives sensor messages over UDP or TCP. Any protocol value other than "UDP" or "TCP" opens
    /// nothing.
    /// </summary>
    public class ValvoroReceiver : BaseDisposable
    {
        private UdpConn m_udp;
        
        private TcpListener m_listener;

        private NetAddress m_local;

        private Action<RedEvent> m_onEvent;
        public event Action<RedEvent> OnEvent
        {
            add
            {
                m_onEvent += value;
            }
            remove
            {
                m_onEvent -= value;
            }
        }

        public ValvoroReceiver(NetAddress local, string protocol)
        {
            LOG.DEBUG("ValvoroReceiver-constructor() " + local + ", " + protocol);
            m_local = local;

            if (protocol == "UDP")
            {
                m_udp = new UdpConn("ValvoroReceiver UDP",
                                    m_local,
                                    new NetAddress());
                m_udp.Receive(ReceiveData);
            }

            if (protocol == "TCP")
            {
                m_listener = new TcpListener(m_local);
                m_listener.Start();

                // Only one accept is pending at a time. AcceptSocket posts the next one.
                m_listener.BeginAcceptSocket(AcceptSocket, null);
            }
        }


        /// <summary>
        /// If EndAcceptSocket throws, for example after Stop, the exception is swallowed and no
        /// further accept is posted, so accepting ends. A connection that fails while it is being
        /// accepted is a socket error, after which the next accept is still posted.
        /// </summary>
        private void AcceptSocket(IAsyncResult result)
        {
            try
            {
                Socket socket = m_listener.EndAcceptSocket(result);
                // Each connection gets its own 2048-byte buffer. A longer message arrives in
                // pieces, and each piece is parsed as a separate message.
                Receive(new AsyncSocketState()
                {
                    Socket = socket,
                    Data = new byte[2048]
                });

                m_listener.BeginAcceptSocket(AcceptSocket, null);
            }
            catch (SocketException)
            {
                try
                {
                    m_listener.BeginAcceptSocket(AcceptSocket, null);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        private void Receive(AsyncSocketState state)
        {
            try
            {
                // We are receiving over an established socket, so we don't
                // want ReceiveFrom to expect to potentially receive messages
                // from other remote endpoints.
                //
                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                // All right, everything looks good, and we are ready
                // to post a ReceiveFrom call  
                //
                state.Socket.BeginReceiveFrom(state.Data, 0, state.Data.Length, SocketFlags.None, ref remoteEndPoint, EndReceiveFrom, state);
            }
            catch
            {
            }
        }

        private void EndReceiveFrom(IAsyncResult result)
        {
            try
            {
                // We are receiving over an established socket, so 
                // we don't want ReceiveFrom to expect to potentially receive 
                // messages from other remote endpoints.
                //
                EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                AsyncSocketState recvState = result.AsyncState as AsyncSocketState;
                
                // Complete the read operation by obtaining a call to EndReceiveFrom
                //
                int recvBytes = recvState.Socket.EndReceiveFrom(result, ref remoteEndPoint);

                // Zero bytes means the peer closed the connection. No new receive is posted and
                // the socket is closed.
                if (recvBytes > 0)
                {
                    byte[] data = recvState.Data;
                    VDataBuffer buffer = new VDataBuffer(data, recvBytes);
                    
                    // This runs on an I/O thread, so event handlers run there too. A stream socket
                    // leaves remoteEndPoint unset, so the sender is the connection's peer.
                    ReceiveData(recvState.Socket.RemoteEndPoint, buffer, DateTime.UtcNow);

                    // Start a new ReceiveFrom operation
                    Receive(recvState);
                }
                else
                {
                    recvState.Socket.Close();
                }
            }
            catch (Exception ex)
            {
                LOG.ERROR("ValvoroReciever TCP, Failed to receive from socket", ex);
            }
        }

        private void ReceiveData(object sender, VDataBuffer buffer, DateTime timestamp)
        {
            string text = Encoding.ASCII.GetString(buffer.Data, 0, buffer.Length);

            // This assumes an IPEndPoint. Any other sender throws NullReferenceException.
            string address = (sender as IPEndPoint).Address.ToString();

            // Shorter messages cannot hold a node and are dropped silently.
            if (text.Length >= 6)
            {
                RedEvent evt = new RedEvent(text, address);

                // Read once, so a handler removed meanwhile cannot make the call fail.
                m_onEvent?.Invoke(evt);
            }
        }

        /// <summary>
        /// Sockets accepted over TCP are not tracked, so they stay open after Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (m_udp != null)
            {
                try
                {
                    m_udp.Dispose();
                }
                catch { }
                finally
                {
                    m_udp = null;
                }
            }

            if (m_listener != null)
            {
                try
                {
                    m_listener.Stop();
                }
                catch { }
                finally
                {
                    m_listener = null;
                }
            }
        }

        private class AsyncSocketState
        {      
            public Socket Socket { get; set; }      
            public byte[] Data { get; set; }
        }
    }
}
