/*
 * Joins two named pipes into one two-way link: the server end receives on the base name plus
 * "\Server" and sends on the base name plus "\Client", and the client end does the reverse, so
 * each side's send pipe meets the other side's receive pipe. Connect creates the pipes if they are
 * missing, then connects the send pipe before the receive pipe. Read starts the asynchronous read
 * loop on the receive pipe, and Write goes out through the send pipe. Data from both pipes passes
 * through ReceiveCallback to the caller's handler, with this object as sender.
 */
using System;
using System.IO;

namespace Zalvazo.Pipes
{
    public sealed class FullDuplexNamedPipe : IDisposable
    {
        /// <summary>
        /// Only stores its arguments; no pipe exists until CreatePipes or Connect runs.
        /// </summary>
        public FullDuplexNamedPipe(string pipeName,
            EventHandler<DataEventArgs> receiveCallback, bool server)
        {
            m_server = server;
            m_receiveCallback = receiveCallback;
            m_pipeName = pipeName;
        }

        // The name of the pipe.
        public string Name
        {
            get
            {
                return m_pipeName;
            }
        }

        public bool IsConnected
        {
            get
            {
                // Goes false once a zero-size receive event has arrived, even while both streams
                // still report connected.
                return m_sendPipe.IsConnected && 
                    m_receivePipe.IsConnected &&
                    !m_receivedDisconnect;
            }
        }

        public bool CreatePipes()
        {
            bool result = true;

            try
            {
                if (m_server)
                {
                    // Example: with the name "Chat", the server receives on "Chat\Server", which
                    // the client's send pipe opens.
                    m_receivePipe = new NamedServerPipe(m_pipeName + "\\Server",
                        new EventHandler<DataEventArgs>(ReceiveCallback));
                    m_sendPipe = new NamedServerPipe(m_pipeName + "\\Client",
                        new EventHandler<DataEventArgs>(ReceiveCallback));
                }
                else
                {
                    m_receivePipe = new NamedClientPipe(m_pipeName + "\\Client",
                        new EventHandler<DataEventArgs>(ReceiveCallback));
                    m_sendPipe = new NamedClientPipe(m_pipeName + "\\Server",
                        new EventHandler<DataEventArgs>(ReceiveCallback));
                }
            }
            catch (IOException ioe)
            {
                PR(" CreatePipes: " + ioe.Message);
                // A pipe made before the failure is closed, so a later try can take its name again.
                Close();
                result = false;
            }

            return result;
        }

        public bool Connect()
        {
            // The pipes are created on first use, so callers may skip CreatePipes.
            if (m_sendPipe == null || m_receivePipe == null)
            {
                if (!CreatePipes())
	            {
                    return false;
                }
            }

            if (!m_sendPipe.IsConnected)
            {
                // On the server this blocks in WaitForConnection until the peer's receive pipe
                // opens the matching name.
                m_sendPipe.Connect();
            }

            // CreatePipes leaves both pipes null when either constructor throws.
            if(null == m_receivePipe)
            {
                return false;
            }

            if (!m_receivePipe.IsConnected)
            {
                m_receivePipe.Connect();
            }

            return IsConnected;
        }

        public void Read()
        {
            m_receivePipe.Read();
        }

        /// <param name="msg">The message by a byte[] to write.</param>
        public bool Write(byte[] msg)
        {
            return m_sendPipe.Write(msg);
        }

        public void Close()
        {
            if (m_receivePipe != null)
            {
                m_receivePipe.Close();
                m_receivePipe = null;
            }

            if (m_sendPipe != null)
            {
                m_sendPipe.Close();
                m_sendPipe = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void ReceiveCallback(object sender, DataEventArgs args)
        {
            // Pipe raises a zero-length event for a disconnect, a failed read or a failed write.
            if(args.Size == 0)
            {
                m_receivedDisconnect = true;
            }
             m_receiveCallback(this, args);
        }


        private void PR(string msg)
        {
        }

        private Pipe m_sendPipe;
        private Pipe m_receivePipe;
        private EventHandler<DataEventArgs> m_receiveCallback;
        private bool m_server;
        private string m_pipeName;
        private bool m_receivedDisconnect = false;
    }
}
