using System;
using System.IO.Pipes;

namespace Zalvazo.Pipes
{

    /// <summary>
    /// A named pipe class for the client side. Derived from the generic Pipe class.
    /// </summary>
    public class NamedClientPipe : Pipe
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pipeName">Name of the pipe</param>
        public NamedClientPipe(string pipeName)
        {
            PipeName = pipeName;
            CreatePipe(pipeName);
        }

        public NamedClientPipe(string pipeName, EventHandler<DataEventArgs> receiveCallback)
            : base(receiveCallback)
        {
            PipeName = pipeName;
            CreatePipe(pipeName);
        }

        public override bool Connect()
        {
            // Returns false when the stream could not be created in CreatePipe.
            NamedPipeClientStream pcs = PipeStreamInstance as NamedPipeClientStream;

            if (pcs == null)
            {
                return false;
            }

            if (!pcs.IsConnected)
            {
                // Blocks until a server with this name is available.
                pcs.Connect();
                // Message read mode is needed for IsMessageComplete in EndRead; it can only be set
                // after connecting, and where it is not supported the pipe stays in byte mode.
                try
                {
                    pcs.ReadMode = PipeTransmissionMode.Message;
                }
                catch (PlatformNotSupportedException)
                {
                }
            }

            // return true/false as per status of open pipe
            return pcs.IsConnected;
        }

        /// <summary>
        /// The stream is closed but the reference is kept, so IsConnected still reads it and
        /// reports false.
        /// </summary>
        public override void Close()
        {
            lock (PipeStreamLock)
            {
                if (null != PipeStreamInstance)
                {
                    NamedPipeClientStream ps = PipeStreamInstance as NamedPipeClientStream;
                    if (ps != null)
                    {
                        ps.Close();
                        ps.Dispose();
                    }
                }
            }
        }

        private void CreatePipe(string pipeName)
        {
            try
            {
                // Local server, both directions, and asynchronous like the server end: reads and
                // writes go through BeginRead and BeginWrite, and a pipe opened without it holds a
                // pool thread for every pending read, so that a process with several clients
                // runs out of pool threads.
                PipeStreamInstance = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            }
            catch (System.IO.IOException ioe)
            {
                // On failure the stream stays null and Connect returns false.
                PR("NamedClientPipe: CreatePipe: " + ioe.Message);
            }
        }
    } // NamedClientPipe
} // namespace Zalvazo.Pipes
