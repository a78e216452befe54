using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace Zalvazo.Pipes
{

    // The argument type for Event_ReceiveCallback.
    public class DataEventArgs : EventArgs
    {
        /// <summary>
        /// Size is taken from the array length, so a zero-length array is how a disconnect is
        /// reported to the callback.
        /// </summary>
        public DataEventArgs(byte[] data)
        {
            this.Data = data;
            this.Size = data.Length;
        }

        public DataEventArgs(byte[] data, int size)
        {
            this.Data = data;
            this.Size = size;
        }

        public int Size
        {
            get;
            private set;
        }

        public byte[] Data
        {
            get;
            private set;
        }
    } // class DataEventArgs

    public abstract class Pipe
    {
        /// <summary>
        /// Each read is issued for this many bytes; in message mode longer messages are assembled
        /// from several reads in EndRead.
        /// </summary>
        public const int BufferSize = 716800;   // maximum pipe buffer size (700Kb)

        /// <summary>
        /// One buffer is shared by every read on this pipe, so only one read may be outstanding at
        /// a time.
        /// </summary>
        private byte[] m_buffer;
        private object m_pipeStreamLock = new object();
        private string m_pipeName = "No name";
        PipeStream m_pipeStream = null;

        protected Pipe()
        {
            m_buffer = new byte[BufferSize];
        }

        protected Pipe(EventHandler<DataEventArgs> fn)
        {
            m_buffer = new byte[BufferSize];

            this.Event_ReceiveCallback = fn;
        }

        /// <summary>
        /// Callback function which will be called when a read occurs.
        /// </summary>
        private event EventHandler<DataEventArgs> Event_ReceiveCallback;

        public bool IsConnected
        {
            get
            {
                bool b = false;
                lock (m_pipeStreamLock)
                {
                    if (m_pipeStream != null)
                    {
                        b = this.m_pipeStream.IsConnected;
                    }
                }
                return b;
            }
        }

        protected object PipeStreamLock
        {
            get
            {
                return m_pipeStreamLock;
            }
        }

        protected String PipeName
        {
            get
            {
                return m_pipeName;
            }
            set
            {
                m_pipeName = value;
            }
        }

        protected PipeStream PipeStreamInstance
        {
            get
            {
                return m_pipeStream;
            }
            set
            {
                m_pipeStream = value;
            }
        }

        public abstract bool Connect();

        /// <summary>
        /// Reads from the Pipe asynchronously.
        /// </summary>
        public void Read()
        {
            try
            {
                // Only one BeginRead is needed; EndRead starts the next one itself, so calling
                // Read again while a read is pending would share the buffer.
                this.m_pipeStream.BeginRead(m_buffer, 0, Pipe.BufferSize, EndRead, new object());
            }
            catch (ObjectDisposedException ood)
            {
                PR("Exception " + ood.ToString());   // no op - pipe has been closed
            }
        }

        /// <summary>
        /// Write a message to the pipe.
        /// </summary>
        /// <param name="msg">The message by a byte[] to write.</param>
        public bool Write(byte[] msg)
        {
            return WriteMessage(msg);
        }

        /// <summary>
        /// Wait for writes to the pipe to complete before continuing.
        /// </summary>
        public void WaitForPipeDrain()
        {
            lock (m_pipeStreamLock)
            {
                if (this.m_pipeStream != null && this.IsConnected)
                {
                    this.m_pipeStream.WaitForPipeDrain();
                }
            }
        }

        public virtual void Close()
        {
            lock (m_pipeStreamLock)
            {
                if (m_pipeStream != null)
                {
                    m_pipeStream.Close();
                    m_pipeStream.Dispose();
                    m_pipeStream = null;
                }
            }
        }

        /// <summary>
        /// Runs on the thread that completed the read, not on the thread that called Read.
        /// </summary>
        protected void AsyncReceive(byte[] msg)
        {
            if (Event_ReceiveCallback != null)
            {
                Event_ReceiveCallback(this, new DataEventArgs(msg, msg.Length));
            }
        }

        protected void PR(string msg)
        {
        }

        /// <summary>
        /// Called when an asynchronous Read is issued.
        /// </summary>
        private void EndRead(IAsyncResult result)
        {

            try
            {
                // A pipe that dropped before this completion is reported as a disconnect and
                // reading stops.
                if (!m_pipeStream.IsConnected)
                {
                    SendDisconnect();
                    return;
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    int bytesRead;
                    // The lock keeps Close from disposing the stream between EndRead and the
                    // follow-up reads of the same message.
                    lock (m_pipeStreamLock)
                    {
                        bytesRead = m_pipeStream.EndRead(result);
                        ms.Write(this.m_buffer, 0, bytesRead);

                        //  pull down the rest of the bits in the message (byte mode has no
                        //  message bounds, so each read is passed on as it comes)
                        while (m_pipeStream.ReadMode == PipeTransmissionMode.Message && !m_pipeStream.IsMessageComplete)
                        {
                            bytesRead = m_pipeStream.Read(m_buffer, 0, Pipe.BufferSize);
                            ms.Write(m_buffer, 0, bytesRead);
                        }
                    }

                    // The callback runs outside the lock, so it may call Write or Close without
                    // waiting on this thread.
                    AsyncReceive(ms.ToArray());
                    lock (m_pipeStreamLock)
                    {
                        // We might get back an array on zero length; keep reading to try
                        // to determine if the client disappeared
                        if (ms.Length != 0 && this.m_pipeStream != null)
                        {
                            this.m_pipeStream.BeginRead(m_buffer, 0, BufferSize, EndRead, new object());
                        }
                    }
                }
            }
            catch (IOException ioe)
            {
                PR("Read: Caught IOException: " + ioe.Message);
                // Any of these failures is reported to the callback as an empty message, the same
                // as a disconnect.
                SendDisconnect();
            }
            catch (NullReferenceException nre)
            {
                PR("Pipe is null: " + nre.ToString());
                SendDisconnect();
            }
            catch (ObjectDisposedException ode)
            {
                // no op - pipe has been closed
                PR("Read: ObjectDisposedException: " + ode.Message);
            }
            catch (OperationCanceledException)
            {
                PR("Read: Read cancelled");
                SendDisconnect();
            }
        }


        /// <summary>
        /// Called when an asynchronous write is issued.
        /// </summary>
        private void EndWrite(IAsyncResult result)
        {
            try
            {
                // A pipe that is already closed or disconnected is not ended, so its write result
                // is dropped.
                if (this.m_pipeStream != null && this.m_pipeStream.IsConnected)
                {
                    this.m_pipeStream.EndWrite(result);
                }
            }
            catch (IOException ioe)
            {
                PR("EndWrite: Caught IO Exception: " + ioe.Message);
                SendDisconnect();
            }
        }

        private void SendDisconnect()
        {
            AsyncReceive(new byte[0]);
        }

        /// <summary>
        /// Returns true once the write has started, not when it has finished; later failures
        /// surface only through EndWrite as a disconnect.
        /// </summary>
        private bool WriteMessage(byte[] msg)
        {
            bool result = true;
            try
            {
                lock (m_pipeStreamLock)
                {
                    if (this.m_pipeStream != null && this.m_pipeStream.IsConnected)
                    {
                        m_pipeStream.BeginWrite(msg, 0, msg.Length, EndWrite, new object());
                    } else
                    {
                        result = false;
                    }
                }
            }
            catch (IOException ioe)
            {
                PR("Write: Caught IO Exception: " + ioe.Message);
                result = false;
            }
            return result;
        }
    } // class Pipe
} // namespace Zalvazo.Pipes
