// STAND-IN for a multiplexer USB bulk device. Its file holds vid, pid and port: the device's data
// goes over a TCP connection to 127.0.0.1:port, where the device console (stubs/DeviceConsole) or
// another device-side program listens.
using System;
using System.Net.Sockets;

namespace Zalvazo.Devices
{
    public class MultiplexerBulk
    {
        public static readonly Guid InterfaceGuid = new Guid("3f52a8a5-8a3e-4d0a-9bd4-6f1c1f0b7a21");
        private const int ReadTimeoutMilliseconds = 100;

        private readonly int m_port;
        private TcpClient m_client;

        public MultiplexerBulk(string linkName)
        {
            LinkName = linkName;
            var values = DeviceEntry.Read(InterfaceGuid, linkName);
            Vid = DeviceEntry.ReadNumber(values, "vid");
            Pid = DeviceEntry.ReadNumber(values, "pid");
            m_port = DeviceEntry.ReadNumber(values, "port");
        }

        public string LinkName { get; private set; }

        public string LinkNameNoInterface
        {
            get { return LinkName.Split('#')[0]; }
        }

        public ushort Vid { get; private set; }

        public ushort Pid { get; private set; }

        public int LastError { get; private set; }

        public bool Open()
        {
            return Open(true);
        }

        public bool Open(bool overlapped)
        {
            try
            {
                m_client = new TcpClient("127.0.0.1", m_port);
                m_client.ReceiveTimeout = ReadTimeoutMilliseconds;
                return true;
            }
            catch (SocketException e)
            {
                LastError = e.ErrorCode;
                m_client = null;
                return false;
            }
        }

        /// <summary>
        /// Waits a short time for data; false when nothing came or the device is not open.
        /// </summary>
        public bool Read(byte[] buffer, out int bytesRead, bool overlapped)
        {
            bytesRead = 0;
            TcpClient client = m_client;
            if (client == null)
            {
                System.Threading.Thread.Sleep(ReadTimeoutMilliseconds);
                return false;
            }
            try
            {
                bytesRead = client.Client.Receive(buffer);
                return bytesRead > 0;
            }
            catch (SocketException e)
            {
                LastError = e.ErrorCode;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public bool Write(byte[] data, bool overlapped, out int bytesWritten)
        {
            bytesWritten = 0;
            TcpClient client = m_client;
            if (client == null)
            {
                return false;
            }
            try
            {
                bytesWritten = client.Client.Send(data);
                return true;
            }
            catch (Exception e)
            {
                LastError = e is SocketException ? ((SocketException)e).ErrorCode : -1;
                return false;
            }
        }

        public void Close()
        {
            if (m_client != null)
            {
                m_client.Close();
                m_client = null;
            }
        }
    }
}
