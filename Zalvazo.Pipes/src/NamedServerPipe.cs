using System;
using System.IO;
using System.IO.Pipes;

namespace Zalvazo.Pipes
{
    /// <summary>
    /// A named pipe class for the server side. Derived from the generic Pipe class.
    /// </summary>
    public class NamedServerPipe : Pipe
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pipeName">Name of the pipe</param>
        public NamedServerPipe(string pipeName)
        {

            PipeName = pipeName;
            CreatePipe(pipeName);
        }

        public NamedServerPipe(string pipeName, EventHandler<DataEventArgs> receiveCallback)
            : base(receiveCallback)
        {
            PipeName = pipeName;
            CreatePipe(pipeName);
        }

        public override bool Connect()
        {
            NamedPipeServerStream pcs = PipeStreamInstance as NamedPipeServerStream;
            if (pcs == null)
            {
                return false;
            }

            if (!pcs.IsConnected)
            {
                try
                {
                    // Blocks until a client opens this pipe name; failures are swallowed and show
                    // up as a false return.
                    pcs.WaitForConnection();
                }
                catch (IOException ioe)
                {
                    PR("Connect: " + ioe.Message);
                }
                catch (ObjectDisposedException ode)
                {
                    PR("Connect: " + ode.Message);
                }
            }

            return pcs.IsConnected;
        }

        public override void Close()
        {
            lock (PipeStreamLock)
            {
                if (null != PipeStreamInstance)
                {
                    NamedPipeServerStream ps = PipeStreamInstance as NamedPipeServerStream;
                    if (ps != null)
                    {
                        // Disconnect throws on a pipe that is not connected, hence the check.
                        if (ps.IsConnected)
                        {
                            ps.Disconnect();
                        }
                        ps.Close();
                        ps.Dispose();
                    }
                }
            }
        }

        private void CreatePipe(string pipeName)
        {
            // Allows one instance per name, uses message mode so messages keep their bounds where
            // the platform supports it (byte mode elsewhere), and sets the asynchronous option used
            // by BeginRead and BeginWrite.
            try
            {
                PipeStreamInstance = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            }
            catch (PlatformNotSupportedException)
            {
                PipeStreamInstance = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
        }
    } // NamedServerPipe
} // namespace Zalvazo.Pipes
