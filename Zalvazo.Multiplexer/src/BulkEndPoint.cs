using System;
using System.Threading;
using Zalvazo.Devices;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// Endpoint for one WinUSB bulk device found by its link name. The constructor opens the device
    /// and starts all threads.
    /// </summary>
    public class BulkEndPoint : EndPoint, IDisposable
    {
        #region Private members
        private MultiplexerBulk m_device;   // The actual device
        private Thread m_readThread;
        #endregion

        #region Constructors
        public BulkEndPoint(ushort id, string linkname) : base(id)
        {
            // Important to set our device type before something is actually read from the device.
            // The MPX device will need the device type to verify if our device should be allowed

            // If we don't set the device type and it is zero it'll just use the default supported devices.
            m_device = new MultiplexerBulk(linkname);
            PR("BulkEndPoint: Created " + m_device.LinkNameNoInterface);
            // Device type packs the vendor id in the high 16 bits and product id in the low 16,
            // e.g. vid 0x1234 and pid 0x0001 give 0x12340001. It must be set before data is read
            // so clients can be matched to the device.
            DeviceType = (uint)(m_device.Vid << 16) + m_device.Pid;

            m_device.Open(true);

            m_readThread = new Thread(Thread_Read);
            m_readThread.IsBackground = true;
            m_readThread.Name = "EndPoint Poll Thread. Ensures that data can come back up to us.";

            this.Start();
        }
        #endregion

        #region Properties
        public MultiplexerBulk Device
        {
            get
            {
                return m_device;
            }
        }
        #endregion

        #region Public Functions
        public override void Start()
        {
            m_readThread.Start();
            base.Start();
        }

        public override void Dispose()
        {
            // The write thread may be blocked in a device write or its retry loop, so it is
            // aborted before Stop rather than waiting for it to see Run false.
            WriteThread.Abort();    // Yep, shouldn't really do a thread abort.
            this.Stop();

            m_device.Close();
            GC.SuppressFinalize(this);
        }

        protected override int Write(byte[] data)
        {
            int nBytesWritten = -1;

            if (m_device.Write(data, true, out nBytesWritten) == false)
            {
                PR("Write: Failed to write " + data.Length + " bytes. Error: " + m_device.LastError);
                // -1 makes the caller's write loop treat this as a failed attempt and retry the
                // whole remaining buffer.
                nBytesWritten = -1;     // Set to -1 so the caller can easily determine needs to write retry

                RestartEndpoint();
            }

            return nBytesWritten;
        }

        protected override int Read()
        {
            int nBytesRead = 0;
            byte[] buffer = null;

            // Data is copied out of the shared read buffer because the next Read reuses it while
            // the copy waits in the read queue.
            if (m_device.Read(ReadBuffer, out nBytesRead, true) == true && nBytesRead > 0)
            {
                buffer = new byte[nBytesRead];
                Array.Copy(ReadBuffer, buffer, nBytesRead);
                this.AddDataToReadQueue(m_device, new Pipes.DataEventArgs(buffer, nBytesRead));
            }

            return nBytesRead;
        }
        #endregion

        /// <summary>
        /// Polls the device; the 1 ms sleep keeps the loop from spinning when no data arrives.
        /// </summary>
        private void Thread_Read()
        {
            while (Run == true)
            {
                Read();
                Thread.Sleep(1);
            }
        }

        private void RestartEndpoint()
        {
            m_device.Close();
            System.Threading.Thread.Sleep(1000);  // A little sleep to let the device start up again
            m_device.Open();
        }
    }
}
