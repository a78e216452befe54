/*
 * Base for one device connection: a subclass supplies Write and Read, and this class runs the
 * queues and worker threads. The write thread drains the write queue, merges packets into buffers
 * no larger than MAX_BULK_PACKET_SIZE, and sets aside each packet whose destination app is paused
 * in a per-app queue until that app is resumed. The read thread hands each packet the subclass
 * queued through AddDataToReadQueue to ReceiveData subscribers. Start must be called once after
 * construction; Stop clears Run and wakes both threads so they leave their loops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Zalvazo.Devices;
using System.IO;
using Microsoft.Win32;

namespace Zalvazo.Multiplexer
{
    public abstract class EndPoint : IDisposable
    {
        protected const int SIZE_OF_COMBINED_HEADERS = 10;
        /// <summary>
        /// The largest merged write buffer; a single packet bigger than this is still sent, on its
        /// own.
        /// </summary>
        private const int MAX_BULK_PACKET_SIZE = 716736;

        #region Transmit Members

            /// <summary>
            /// Filled by AddDataToReadQueue and drained by Thread_Read, both under m_readQueueLock.
            /// </summary>
            private Queue<Pipes.DataEventArgs> m_readPackets     = new Queue<Pipes.DataEventArgs>();
            /// <summary>
            /// The head is only peeked; it is dequeued after it is merged or set aside, so a packet
            /// that would overflow the buffer stays first in line.
            /// </summary>
            private Queue<byte[]>              m_writePackets    = new Queue<byte[]>();
        
            /// <summary>
            /// The list is also its own lock.
            /// </summary>
            private List<ushort>                   m_pausedApplicationIds = new List<ushort>();
            /// <summary>
            /// Per destination app id, packets held in arrival order while that app is paused;
            /// DeleteDataFromPausedQueue removes a queue once it is empty.
            /// </summary>
            private Dictionary<ushort, Queue<byte[]>>   m_pausedTransmissions  = new Dictionary<ushort, Queue<byte[]>>();

            private Object                 m_readQueueLock   = new object();
            private Object                 m_writeQueueLock  = new object();
            /// <summary>
            /// An AutoResetEvent lets one waiter through and then resets, and several Sets before a
            /// wait count as one; that is why each thread drains its queue fully after waking.
            /// </summary>
            private AutoResetEvent         m_readSignalThreadToRun   = new AutoResetEvent(false);
            private AutoResetEvent         m_writeSignalThreadToRun  = new AutoResetEvent(false);
        #endregion

        /// <summary>
        /// The buffer is shared by every read of this endpoint, so a subclass must copy data out of
        /// it before the next read.
        /// </summary>
        private byte[]               m_readBuffer      = new byte[EndPoint.MAX_BULK_PACKET_SIZE + 64]; 
        private Thread               m_readThread;
        private ushort               m_id;

        #region Constructors
        /// <summary>
        /// The threads are created here but not started; Run is already true, so Start only has to
        /// start them.
        /// </summary>
        protected EndPoint(ushort id)
        {
            m_id = id;
            // Stays 0 until a subclass sets it; ClientDetails accepts type 0 for every client.
            DeviceType = 0;
            Run = true;

            WriteThread = new Thread(Thread_Write);
            WriteThread.IsBackground = true;
            WriteThread.Name = "EndPoint Write Data Thread. To device.";

            m_readThread = new Thread(Thread_Read);
            m_readThread.IsBackground = true;
            m_readThread.Name = "EndPoint Read Data Thread. From Device.";
        }
        #endregion

        #region Events
        public event EventHandler<Pipes.DataEventArgs> ReceiveData;
        #endregion

        #region Properties
        public uint DeviceType { get; set; }

        public ushort Id
        {
            get
            {
                return m_id;
            }
        }

        protected byte[] ReadBuffer
        {
            get
            {
                return m_readBuffer;
            }
        }

        /// <summary>
        /// Run flag for the read and write worker threads.
        /// </summary>
        protected bool Run { get; set; }

        protected Thread WriteThread { get; set; }
        #endregion

        #region Public functions
        /// <summary>
        /// A Thread can be started only once, so a second call throws ThreadStateException; a
        /// stopped endpoint cannot be started again, and a new one must be built.
        /// </summary>
        public virtual void Start()
        {
            WriteThread.Start();
            m_readThread.Start();
        }

        public virtual void Stop()
        {
            // Run is cleared before the events are set, so each woken thread sees it and leaves
            // its loop.
            Run = false;
            m_readSignalThreadToRun.Set();
            m_writeSignalThreadToRun.Set();

            // Packets still queued are dropped; the paused per-app queues are kept.
            lock (m_readQueueLock)
            {
                m_readPackets.Clear();
            }
            lock (m_writeQueueLock)
            {
                m_writePackets.Clear();
            }
        }
        #endregion

        #region Transmit public function

        /// <summary>
        /// From now on, new write packets addressed to this app are moved to its paused queue
        /// instead of being sent.
        /// </summary>
        public void PauseAppId(ushort appId)
        {
            lock (m_pausedApplicationIds)
            {
                if (m_pausedApplicationIds.Contains(appId) == false)
                {
                    m_pausedApplicationIds.Add(appId);
                }
            }
        }

        public void ResumeAppId(ushort appId)
        {
            lock (m_pausedApplicationIds)
            {
                if ( m_pausedApplicationIds.Contains(appId) == true)
                {
                    m_pausedApplicationIds.Remove(appId);
                    // Wakes the write thread so the packets held for this app are sent without
                    // waiting for new data.
                    m_writeSignalThreadToRun.Set();
                }
            }
        }

        /// <summary>
        /// Removes held packets by sender (FromAppId), not by the destination they are keyed on.
        /// For example, if app 5's queue holds packets from apps 2 and 3, clearing 3 leaves only
        /// the packet from app 2; a queue left empty is dropped.
        /// </summary>
        public void ClearPausedAppIdPackets(ushort appId)
        {
            // One MultiPacket is reused to parse each header.
            MultiPacket packet = new MultiPacket();
            Queue<byte[]> queueFiltered;
            byte[] data;
            Dictionary<ushort, Queue<byte[]>> pausedTransmissionsFiltered = new Dictionary<ushort, Queue<byte[]>>();

            lock (m_pausedTransmissions)
            {
                foreach ( KeyValuePair<ushort, Queue<byte[]>> kvp in m_pausedTransmissions)
                {
                    queueFiltered = new Queue<byte[]>();
                    while (kvp.Value.Count > 0)
                    {
                        data = kvp.Value.Dequeue();
                        packet.DeserializeHeader(data, data.Length, 0);
                        if (packet.Header.FromAppId != appId)
                        {
                            queueFiltered.Enqueue(data);
                        }
                    }

                    if (queueFiltered.Count > 0)
                    {
                        pausedTransmissionsFiltered.Add( kvp.Key, queueFiltered);
                    }
                }

                m_pausedTransmissions.Clear();
                // Refilled in place: the dictionary is also its own lock, so it is never swapped.
                foreach (KeyValuePair<ushort, Queue<byte[]>> kvp in pausedTransmissionsFiltered)
                {
                    m_pausedTransmissions.Add(kvp.Key, kvp.Value);
                }
            }
        }

        public void AddDataToWriteQueue(byte[] data)
        {
            lock(m_writeQueueLock)
            {
                // Enqueued and signalled under the same lock, so a packet cannot be added between
                // the write thread's check and its wait without waking it.
                m_writePackets.Enqueue(data);
                m_writeSignalThreadToRun.Set();
            }
        }

        #endregion


        #region Protected functions
        public virtual void Dispose()
        {
        }
        /// <summary>
        /// Subclasses call this with a copy of the data; signalling inside the lock lets
        /// Thread_Read pick it up in order.
        /// </summary>
        protected void AddDataToReadQueue(object sender, Pipes.DataEventArgs args)
        {
            lock (m_readQueueLock)
            {
                m_readPackets.Enqueue(args);
                m_readSignalThreadToRun.Set();
            }
        }
        #endregion


        #region Thread and write stuff
        /// <summary>
        /// Each wake-up turns everything waiting, both held packets now sendable and new packets,
        /// into one or more merged buffers. The outer loop sends one buffer per pass until both
        /// sources are empty.
        /// </summary>
        private void Thread_Write()
        {
            int returnBytesWritten = -1;
            byte[] dataToWrite;
            ushort destinationAppId;

            while ( Run == true)
            {
                m_writeSignalThreadToRun.WaitOne();
                bool packetSendable = true;
                
                // Checked before draining, so a ResumeAppId signal alone starts a send.
                bool pausedTransmission = PeekDataFromPausedQueue(out destinationAppId, out dataToWrite);
                while (m_writePackets.Count > 0 || pausedTransmission == true)
                {
                    int bytesToWrite = 0;

                    MemoryStream combinedPacketStream = new MemoryStream();
                    using (combinedPacketStream)
                    {
                        while (m_writePackets.Count > 0 || pausedTransmission == true)
                        {
                            // Held packets go ahead of new ones; the check after each item (below)
                            // finds the next one.
                            if (pausedTransmission == true)
                            {
                                // When the next packet would overflow, it stays queued and is sent
                                // as the first item of the next buffer. For example with 700000
                                // bytes merged, a 20000 byte packet waits since 720000 exceeds
                                // 716736. A packet larger than the limit goes out alone.
                                if (bytesToWrite > 0 && (bytesToWrite + dataToWrite.Length) > MAX_BULK_PACKET_SIZE)
                                {
                                    break;
                                }

                                combinedPacketStream.Write(dataToWrite, 0, dataToWrite.Length);
                                // Removed only after its bytes are in the stream, so a break above
                                // leaves it at the head of its queue.
                                DeleteDataFromPausedQueue(destinationAppId, dataToWrite);
                                bytesToWrite += dataToWrite.Length;
                            }
                            else if ( m_writePackets.Count > 0)
                            {
                                lock (m_writeQueueLock)
                                {
                                    // Stop may have cleared the queue since the count was read.
                                    if (m_writePackets.Count == 0)
                                    {
                                        break;
                                    }
                                    dataToWrite = m_writePackets.Peek();

                                    // Parses the header to find the destination; a paused
                                    // destination sends the packet to the held queue instead of
                                    // the stream.
                                    packetSendable = IsDataSendable(dataToWrite, out destinationAppId);
                                    if (packetSendable == true)
                                    {
                                        if (bytesToWrite > 0 && (bytesToWrite + dataToWrite.Length) > MAX_BULK_PACKET_SIZE)
                                        {
                                            break;
                                        }

                                        combinedPacketStream.Write(dataToWrite, 0, dataToWrite.Length);
                                        bytesToWrite += dataToWrite.Length;
                                    }
                                    else
                                    {
                                        AddDataToPausedQueue(destinationAppId, dataToWrite);
                                    }

                                    // Dequeued in both branches; only the overflow break leaves
                                    // the head in place for the next buffer.
                                    m_writePackets.Dequeue();
                                }
                            }

                            pausedTransmission = PeekDataFromPausedQueue(out destinationAppId, out dataToWrite);
                        }

                        // The stream can be empty when every packet in this pass was set aside.
                        if (combinedPacketStream.Length > 0)
                        {
                            // Send the combined buffer
                            byte[] buffer = combinedPacketStream.ToArray();
                            returnBytesWritten = Write(buffer);



                            // Retries until everything is written or Run is cleared, which drops
                            // the rest. After -1 the whole buffer is sent again 50 ms later. After
                            // a partial write, for example 600 of 1000 bytes, the last 400 bytes
                            // become the new buffer.
                            while ((Run) && (buffer.Length != returnBytesWritten))
                            {
                                if (returnBytesWritten == -1)
                                {
                                    // Give the device a moment before retrying.
                                    System.Threading.Thread.Sleep(50);
                                }
                                else
                                {
                                    // Only part of the buffer was written: the unsent bytes are all that is left to write.
                                    byte[] unsent = new byte[buffer.Length - returnBytesWritten];
                                    Array.ConstrainedCopy(buffer, returnBytesWritten, unsent, 0, unsent.Length);
                                    buffer = unsent;
                                }
                                returnBytesWritten = Write(buffer);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports the packet's destination app id whether or not that app is paused.
        /// </summary>
        private bool IsDataSendable(byte[] data, out ushort destinationAppId)
        {
            MultiPacket msgPacket = new MultiPacket();
            msgPacket.DeserializeHeader(data, data.Length, 0);

            destinationAppId = msgPacket.DestinationAppId;
            return (IsAppIdPaused(destinationAppId) == false);
        }

        private bool IsAppIdPaused(ushort appId)
        {
            bool state = false;

            lock (m_pausedApplicationIds)
            {
                state = m_pausedApplicationIds.Contains(appId);
            }

            return state;
        }

        private void AddDataToPausedQueue(ushort appId, byte[] data)
        {
            lock(m_pausedTransmissions)
            {
                if (m_pausedTransmissions.ContainsKey(appId) == false)
                {
                    m_pausedTransmissions.Add(appId, new Queue<byte[]>());
                }

                m_pausedTransmissions[appId].Enqueue(data);
            }
        }

        /// <summary>
        /// Walks every key and keeps the last one whose app is not paused and whose queue has
        /// packets; returns false with a null packet and app id 0 when none is found.
        /// </summary>
        private bool PeekDataFromPausedQueue(out ushort appId, out byte[] data)
        {
            bool returnData = false;
            bool appPaused = true;
            appId = 0;
            data = null;

            lock (m_pausedTransmissions)
            {
                foreach (ushort id in m_pausedTransmissions.Keys)
                {
                    // Takes m_pausedApplicationIds while m_pausedTransmissions is held; this is
                    // the lock order used here.
                    appPaused = IsAppIdPaused(id);
                    if (appPaused == false)
                    {
                        if (m_pausedTransmissions[id].Count > 0)
                        {
                            data = m_pausedTransmissions[id].Peek();
                            appId = id;
                            returnData = true;
                        }
                    }
                }
            }

            return returnData;
        }

        private void DeleteDataFromPausedQueue(ushort appId, byte[] data)
        {
            lock (m_pausedTransmissions)
            {
                if (m_pausedTransmissions.ContainsKey(appId) == true)
                {
                    // Only the packet that was peeked: a clear in between may have removed it.
                    if (m_pausedTransmissions[appId].Count > 0 && m_pausedTransmissions[appId].Peek() == data)
                    {
                        m_pausedTransmissions[appId].Dequeue();
                    }

                    // Only apps with pending packets keep a key.
                    if (m_pausedTransmissions[appId].Count == 0)
                    {
                        m_pausedTransmissions.Remove(appId);
                    }
                }
            }
        }

        /// <summary>
        /// Hands each received packet to ReceiveData subscribers on this thread, one at a time, in
        /// arrival order.
        /// </summary>
        private void Thread_Read()
        {
            while (Run == true)
            {
                // Blocks until AddDataToReadQueue or Stop sets the event.
                m_readSignalThreadToRun.WaitOne();

                while (m_readPackets.Count > 0)
                {
                    lock (m_readQueueLock)
                    {
                        // The count is read outside the lock above, so it is checked again here
                        // before dequeuing.
                        if (m_readPackets.Count == 0)
                        {
                            break;
                        }
                        Pipes.DataEventArgs e = m_readPackets.Dequeue();
                        if (ReceiveData != null)
                        {
                            // The handler runs while m_readQueueLock is held, so
                            // AddDataToReadQueue on the device's read thread waits until it
                            // returns.
                            ReceiveData(this, e);
                        }
                    }
                }
            }
        }
        #endregion

        protected void PR(string msg)
        {
        }

        // These methods need to be over written by the inheriting device.
        protected abstract int Write(byte[] data);
        /// <summary>
        /// Should return the number of bytes read; the base class never calls it, so the subclass
        /// decides when and how often to read.
        /// </summary>
        protected abstract int Read();
    }
}
