/*
 * Carries byte streams between applications over a named multiplexer, framing messages as a
 * two-byte id followed by a payload. Ids 0 to 4 are flags; any larger id is a transaction id used
 * by data packets. A sender writes an announcement holding the transaction id, big-endian length
 * and name, then the data in chunks under that id; the receiver appends chunks per id under a lock
 * and raises StreamComplete once the announced length is reached. Mcp and McpStream each own a
 * multiplexer client shared by their sender and receiver; Raw feeds TCP socket bytes into an
 * McpStream.
 */
using System;
using System.IO;
using System.Linq;
using Zalvazo.Multiplexer;

namespace AllaRen
{
    /// <summary>
    /// Shared wire-format helpers: a per-instance transaction id counter and conversions between
    /// the packet structs and byte arrays.
    /// </summary>
    public class McpBase
    {
        public const ushort MCP_CLIENT_APPID = 8;
        public const ushort MCP_SERVER_APPID = 9;

        /// <summary>
        /// Flag values carried in a packet's id; McpReceiver switches on them and treats any other
        /// id as a data packet's transaction id.
        /// </summary>
        protected const int MCP_FLAG_NEW = 0;
        protected const int MCP_FLAG_DELETE = 1;
        protected const int MCP_FLAG_COPY = 2;
        protected const int MCP_FLAG_ERR = 3;
        protected const int MCP_FLAG_REQUEST = 4;

        protected const int MCP_TRANSACTIONID_BASE = 4;

        private ushort startTransactionId = 0;
        protected System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();

        protected McpBase()
        {
            Random rand = new Random();
            // Starts at a random value from 5 to 65534, since Next excludes its upper bound, so
            // separate instances tend to begin at different ids.
            startTransactionId = (ushort)rand.Next(MCP_TRANSACTIONID_BASE + 1, UInt16.MaxValue);
        }

        protected ushort NewTransactionId
        {
            get 
            {
                // Each read adds one, then ten more once above 5: a counter at 100 returns 111.
                // Values wrap in ushort, so 65530 returns 5 and 65535 returns 0.
                ++startTransactionId;
                if (MCP_TRANSACTIONID_BASE + 1 < startTransactionId)
                {
                    startTransactionId += 10;

                }
                return startTransactionId;
            
            }
            
        }

        /// <summary>
        /// Lays out a description as the 2-byte transaction id in host order, the 4-byte size in
        /// network (big-endian) order, then the name bytes, so a size of 300 is written 00 00 01
        /// 2C; name must not be null.
        /// </summary>
        protected byte[] GetBytes(MCPFileDescription obj)
        {
            int offset = 0;
            byte[] file_id = BitConverter.GetBytes(obj.transactionId);
            UInt32 netorder = (UInt32)System.Net.IPAddress.HostToNetworkOrder((int)obj.size);
            byte[] size = BitConverter.GetBytes(netorder);
            byte[] desc = new byte[size.Length + file_id.Length + obj.name.Length];


            Array.Copy(file_id, 0, desc, offset, file_id.Length);
            offset += file_id.Length;

            Array.Copy(size, 0, desc, offset, size.Length);
            offset += size.Length;

            Array.Copy(obj.name, 0, desc, offset, obj.name.Length);
            offset += obj.name.Length;

            return desc;
        }

        /// <summary>
        /// Frames a packet as its 2-byte id in host byte order followed by the data; the result is
        /// a new array, so a caller may reuse its data buffer once this returns.
        /// </summary>
        protected byte[] GetBytes(MCPPacket obj)
        {
            int offset = 0;
            byte[] id = BitConverter.GetBytes(obj.id);
            byte[] data = new byte[id.Length + obj.data.Length];

            Array.Copy(id, 0, data, offset, id.Length);
            offset += id.Length;

            Array.Copy(obj.data, 0, data, offset, obj.data.Length);
            offset += obj.data.Length;

            return data;
        }

        /// <summary>
        /// Reverses the description layout; at least 6 bytes are needed or the BitConverter reads
        /// throw, and every byte after the sixth becomes the name, which may be empty.
        /// </summary>
        protected MCPFileDescription GetMcpFileDescription(byte[] data)
        {
            MCPFileDescription desc = new MCPFileDescription();
            int offset = 0;

            desc.transactionId = BitConverter.ToUInt16(data, offset);
            offset += 2;

            desc.size = BitConverter.ToUInt32(data, offset);
            desc.size = (UInt32)System.Net.IPAddress.NetworkToHostOrder((int)desc.size);
            offset += 4;

            desc.name = new Byte[data.Length - offset];
            Array.Copy(data, offset, desc.name, 0, desc.name.Length);
            offset += desc.name.Length;
            return desc;
        }

        /// <summary>
        /// Splits a message into its 2-byte id and the remaining payload, which may be empty; fewer
        /// than 2 bytes makes ToUInt16 throw, so AsyncReceive checks the length first.
        /// </summary>
        protected MCPPacket GetMcpPacket(Byte[] data)
        {
            MCPPacket packet = new MCPPacket();
            int offset = 0;

            packet.id = BitConverter.ToUInt16(data, offset);
            offset += 2;

            packet.data = new Byte[data.Length - offset];

            Array.Copy(data, offset, packet.data, 0, packet.data.Length);
            offset += packet.data.Length;

            return packet;
        }
    }

    /// <summary>
    /// Class <c>Mcp</c> provides an easy to use interface for creating a 
    /// stream transfer between two socketed endpoints. 
    /// </summary>
    public class Mcp : McpBase
    {
        #region events

        public event System.EventHandler Connected;
        public event System.EventHandler Disconnected;
        public event System.EventHandler Rejected;

        #endregion

        #region fields

        private McpReceiver m_Receiver;
        private McpSender m_Sender;

        private MultiplexerClient client;

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public Mcp(ushort AppId)
        {
            // Handlers are attached before StartConnect so events raised once connecting begins
            // reach them.
            client = new MultiplexerClient(AppId, "GalraZoMultiplexer");
            client.Rejected += new EventHandler(SendRejectEvent);
            client.Connected += new EventHandler(SendConnectEvent);
            client.Disconnected += new EventHandler(Event_Disconnected);

            m_Receiver = new McpReceiver(ref client);
            m_Sender = new McpSender(ref client);

            m_Receiver.StreamComplete += new EventHandler(m_Receiver_StreamComplete);
            client.StartConnect();
        }

        private void m_Receiver_StreamComplete(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Re-raises with this Mcp as sender, whereas the connect and reject forwarders pass on the
        /// client's sender.
        /// </summary>
        private void Event_Disconnected(object sender, EventArgs e)
        {
            if (Disconnected != null)
            {
                Disconnected(this, e);
            }
        }

        /// <summary>
        /// Copies a file from local to remote appid
        /// </summary>
        /// <param name="sourceFilename">Source file on local disk</param>
        /// <param name="destinationLocation">Destination to remote appid</param>
        public void SendFile(string sourceFilename, string destinationLocation)
        {
            // FileMode.Open throws if the file is missing; finally closes it even when sending
            // throws.
            FileStream fs = new FileStream(sourceFilename, FileMode.Open);
            try
            {
                // The destination path travels as the stream's name in the announcement.
                m_Sender.send(fs, destinationLocation, MCP_SERVER_APPID);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Performs a file copy between two remote endpoints
        /// </summary>
        /// <param name="sourceFileName">Source for remote endpoint file copy</param>
        /// <param name="destFileName">Destination of the remote endpoint file copy</param>
        public void CopyFile(string sourceFileName, string destFileName)
        {
            //create a packet of type copy
            MCPPacket p = new MCPPacket();
            p.id = MCP_FLAG_COPY;

            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            byte[] sourceData = encoding.GetBytes(sourceFileName);
            byte[] destData = encoding.GetBytes(destFileName);

            // Both names go in UTF-8, each ended by a zero byte: names "a" and "b" on a
            // little-endian host give the message 02 00 61 00 62 00.
            MemoryStream ms = new MemoryStream();

            ms.Write(sourceData, 0, sourceData.Length);
            ms.WriteByte(0);
            ms.Write(destData, 0, destData.Length);
            ms.WriteByte(0);

            p.data = ms.ToArray();


            client.Write(MCP_SERVER_APPID, GetBytes(p));
        }

        /// <summary>
        /// Used locally to request a file from a device
        /// </summary>
        /// <param name="sourceFilename">source file on remote</param>
        /// <param name="destinationFilename">destination file local</param>
        public void GetFile(string sourceFilename, string destinationFilename)
        {
            // The receiver only writes the request when no stream is being received; its boolean
            // result is not passed back.
            m_Receiver.GetFile(sourceFilename, destinationFilename);
        }

        public void FileArrived(Object sender, StreamCompleteEventArgs e)
        {
        }

        private void SendRejectEvent(object sender, System.EventArgs e)
        {
            if (Rejected != null)
            {
                Rejected(sender, e);
            }
        }
        
        private void SendConnectEvent(object sender, System.EventArgs e)
        {
            if (Connected != null)
            {
                Connected(sender, e);
            }
        }

        public bool IsConnected
        {
            get
            {
                return client.IsConnected;
            }
        }
    }

    /// <summary>
    /// Carries a finished stream: DataStream is the receiver's MemoryStream, left positioned at its
    /// end, so readers must seek to 0 first; Ident equals the description's transaction id.
    /// </summary>
    public class StreamCompleteEventArgs : EventArgs
    {
        private Stream m_Stream;
        private ushort m_Ident;
        private MCPFileDescription m_Description;

        public Stream DataStream
        {
            get { return m_Stream; }
        }

        public ushort Ident
        {
            get { return m_Ident; }
        }

        public MCPFileDescription Description
        {
            get { return m_Description; }
        }

        public StreamCompleteEventArgs(Stream str, ushort ident, MCPFileDescription description)
        {
            m_Stream = str;
            m_Ident = ident;
            m_Description = description;
        }
    }

    public class McpReceiver : McpBase
    {
        #region events

        public event System.EventHandler StreamComplete;
        public event System.EventHandler Disconnected;

        #endregion

        private class StreamPair
        {
            public MCPFileDescription description;
            public MemoryStream ms;
        }

        /// <summary>
        /// Open streams by transaction id; accessed inside AsyncReceive only under _lock.
        /// </summary>
        private System.Collections.Generic.SortedDictionary<ushort, StreamPair> dict = new System.Collections.Generic.SortedDictionary<ushort, StreamPair>();
        private object _lock = new object();

        private MultiplexerClient refClient;

        public McpReceiver(ref MultiplexerClient client)
        {
            refClient = client;
            client.MessageReceived += new EventHandler<MultiPacketEventArgs>(AsyncReceive);
        }

        /// <summary>
        /// Set when any announcement is accepted and cleared on completion or an error packet;
        /// GetFile refuses while it is set.
        /// </summary>
        private bool m_isSending = false;
        /// <summary>
        /// Target path from GetFile; the next stream to complete, from any transaction, is written
        /// there.
        /// </summary>
        private string m_destinationFile;

        /// <summary>
        /// Receiver callback
        /// </summary>
        private void AsyncReceive(Object sender, MultiPacketEventArgs data)
        {
            // A disconnect notice carries no packet, so it only raises Disconnected.
            if (data.Message.IsDisconnect)
            {
                if (Disconnected != null)
                {
                    Disconnected(this, new System.EventArgs());
                }
                return;
            }
          
            if (data.Message.SourceAppId == 0)
            {
                return;
            }

            byte[] raw = data.Message.Data.ToArray();
            if (raw.Length < 2)
            {
                return;
            }

            MCPPacket packet = GetMcpPacket(raw);
            StreamPair pair = null;

            // Look for collision
            lock (_lock)
            {
                switch (packet.id)
                {
                    case MCP_FLAG_NEW:
                        // Six bytes cover the id and size header, so shorter announcements are
                        // ignored; a repeated transaction id keeps the first buffer and drops the
                        // new one.
                        if (packet.data.Length < 6)
                        {
                            break;
                        }
                        pair = new StreamPair();
                        pair.description = GetMcpFileDescription(packet.data);
                        pair.ms = new MemoryStream();
                        if (dict.ContainsKey(pair.description.transactionId))
                        {
                            break;
                        }
                        m_isSending = true;
                        dict.Add(pair.description.transactionId, pair);

                        break;
                    case MCP_FLAG_ERR:
                        dict.Remove(packet.id);
                        // Clears the busy flag so GetFile can send a request again.
                        m_isSending = false;
                        break;
                    case MCP_FLAG_DELETE:
                        break;
                    case MCP_FLAG_REQUEST:
                        break;
                    default:
                        // Any other id is a data packet; ids never announced are dropped.
                        // Completion needs an exact match: size 5000 completes after chunks of
                        // 4096 and 904, and a zero-size stream, which sends no data packets, never
                        // completes.
                        if (dict.TryGetValue(packet.id, out pair))
                        {
                            pair.ms.Write(packet.data, 0, packet.data.Length);

                            if (pair.description.size == (ulong)pair.ms.Length)
                            {
                                // The file asked for by GetFile is written once; later streams
                                // are only raised.
                                if (m_destinationFile != null)
                                {
                                    // Writing through BaseStream skips the writer's text encoding,
                                    // and WriteTo copies the whole buffer whatever its position.
                                    // The path is cleared first, so a failed write does not leave
                                    // it set.
                                    StreamWriter output = new StreamWriter(m_destinationFile);
                                    m_destinationFile = null;
                                    try
                                    {
                                        pair.ms.WriteTo(output.BaseStream);
                                    }
                                    finally
                                    {
                                        output.Close();
                                    }
                                }

                                // Handlers run while _lock is held, so other packets wait until
                                // they return; the entry is removed afterward, so later packets
                                // with this id are dropped.
                                StreamCompleteEventArgs args = new StreamCompleteEventArgs(pair.ms, pair.description.transactionId, pair.description);

                                if (StreamComplete != null)
                                {
                                    StreamComplete(this, args);
                                }

                                dict.Remove(packet.id);
                                m_isSending = false;
                            }
                        }
                        break;
                }//switch
            }//lock
        }

        /// <summary>
        /// Returns false while a stream is in progress; otherwise records the destination and sends
        /// the UTF-8 source name in a request packet, without waiting for the reply.
        /// </summary>
        public bool GetFile(string sourceFilename, string destinationFilename)
        {
            if (m_isSending)
            {
                return false;
            }

            m_destinationFile = destinationFilename;

            MCPPacket packet = new MCPPacket();
            packet.id = MCP_FLAG_REQUEST;

            packet.data = new System.Text.UTF8Encoding().GetBytes(sourceFilename);

            refClient.Write(MCP_SERVER_APPID, GetBytes(packet));

            return true;
        }

    }

    public class McpSender:McpBase
    {
        private const int MaxPacketLength = 4096;

        private MultiplexerClient refClient;
             
         public McpSender(ref MultiplexerClient client)
         {
             refClient = client;
         }

         public void send(Stream stream, ushort appId)
         {
             send(stream, String.Empty, appId);
         }

         /// <summary>
         /// The stream must support Length and seeking, and its length is cast to UInt32. The
         /// announcement goes out before any data because the receiver drops data for ids it has
         /// not seen announced.
         /// </summary>
         public void send(Stream stream, String name, ushort appId)
         {
             ushort transactionId = setup(name, (UInt32)stream.Length, appId);

             sendStream(transactionId, stream, appId);
         }

         private void sendStream(ushort transactionId, Stream stream, ushort appId)
         {
             // Rewinds so the whole stream is sent regardless of its current position.
             stream.Position = 0;

             Byte[] chunk = new Byte[MaxPacketLength];
 
             MCPPacket packet = new MCPPacket();
             packet.id = transactionId;

             // The loop ends once reading moves Position to Length; an empty stream sends no data
             // packets.
             while (stream.Length != stream.Position)
             {
                 // Full chunks reuse one buffer, which works because GetBytes copies it; the last
                 // chunk gets an exact-size array so no stale bytes follow, e.g. 10000 bytes go as
                 // 4096, 4096 and 1808.
                 if (stream.Length - stream.Position > MaxPacketLength)
                 {
                     stream.Read(chunk, 0, MaxPacketLength);
                 }
                 else
                 {
                     chunk = new byte[stream.Length - stream.Position];
                     stream.Read(chunk, 0, (int)(stream.Length - stream.Position));
                 }

                 packet.data = chunk;
                 
                 refClient.Write(appId, GetBytes(packet));
             }

             GC.Collect();
         }

         /// <summary>
         /// Writes the announcement, flag 0 with the size, the UTF-8 name and a fresh transaction
         /// id, before any data is sent.
         /// </summary>
         private ushort setup(String name, UInt32 size, ushort appId)
         {
             MCPFileDescription description = new MCPFileDescription();
             description.name = utf8.GetBytes(name);

             description.size = size;
             
             // The id is byte-swapped through Int16 without changing its bits. The same swapped
             // value is returned and used as the data packet id, so both match on the receiver.
             // For example, 0x0105 becomes 0x0501. An id that would fall on a flag is skipped.
             do
             {
                 description.transactionId = ((ushort)System.Net.IPAddress.HostToNetworkOrder((Int16)NewTransactionId));
             }
             while (description.transactionId <= MCP_TRANSACTIONID_BASE);

             MCPPacket packet = new MCPPacket();
             packet.id = MCP_FLAG_NEW;

             packet.data = GetBytes(description);

             refClient.Write(appId, GetBytes(packet));

             return description.transactionId;
         }
    }

    /// <summary>
    /// Class <c>Raw</c> provides an easy to use interface for creating a 
    /// stream transfer between two socketed endpoints. 
    /// </summary>
    public class Raw
    {
        /// <summary>
        /// Socket.Poll takes microseconds, so this is the wait for the first read of each batch.
        /// </summary>
        private const int ReceivePollTimeDefault = 50000; //50ms

        #region events

        public event System.EventHandler Connected;
        public event System.EventHandler Disconnected;

        #endregion

        #region fields

        private System.Net.Sockets.Socket m_sock;
        private System.Net.IPEndPoint m_remotePort;

        private System.Threading.Thread m_ReceiveThread;

        /// <summary>
        /// Each batch of bytes read from the socket is handed to this stream's SendStream.
        /// </summary>
        private McpStream m_sender;
        
        #endregion

        public McpStream connectedStream
        {
            get { return m_sender; }
        }

        /// <summary>
        /// A read that fills all 16384 bytes makes the receiver read again at once.
        /// </summary>
        byte[] m_buffer = new byte[16384];
        private bool m_run = true;

        public Raw(){}

        /// <summary>
        /// Blocks the caller, retrying the connect 2 seconds after each failure, until it succeeds
        /// or close clears m_run; then starts the receive thread.
        /// </summary>
        public void Open(string ipAddress, ushort socket, McpStream sender)
        {
            m_sender = sender;
            
            // do Process
            m_ReceiveThread = new System.Threading.Thread(new System.Threading.ThreadStart(Thread_Receiver));
            m_ReceiveThread.IsBackground = true;

            System.Net.IPAddress ip = System.Net.IPAddress.Parse(ipAddress);
            m_remotePort = new System.Net.IPEndPoint(ip, socket);
            m_sock = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            
            while (m_run)
            {
                try
                {  
                    m_sock.Connect(m_remotePort);

                    if (m_sock.Connected)
                    {
                        if (Connected != null)
                        {
                            Connected(this, null);
                        }
                        break;
                    }
                }
                catch (System.Exception)
                {
                    System.Threading.Thread.Sleep(2000);
                }
            }//while     
    
            m_ReceiveThread.Start();
        }


        public bool send(byte[] data)
        {
            // Returns false and sends nothing when the socket is not connected, or was dropped
            // when the peer closed it.
            bool socket_connected = m_sock != null && m_sock.Connected;
            if( socket_connected )
            {
                m_sock.Send(data);
            }
            return socket_connected;
        }

        public void close()
        {
            // Clearing m_run first stops a reconnect loop still running in Open.
            m_run = false;
            if (m_sock != null)
            {
                m_sock.Close();
            }
            m_ReceiveThread.Abort();
        }

        /// <summary>
        /// Reads until the peer closes or an error occurs, gathering each burst of reads into one
        /// stream for McpStream, so batch edges follow read timing, not the sender's writes.
        /// </summary>
        private void Thread_Receiver()
        {
            System.Threading.Thread.CurrentThread.Name = "Thread_Receiver";

            int size;
            System.IO.MemoryStream ms = null;
            bool run = m_sock.Connected;
            bool receiveData = false;

            while (run)
            {
                if (ms == null)
                {
                    ms = new MemoryStream();
                }

                          
                // The first poll waits up to 50 ms; after a read, timeout 0 only takes data
                // already waiting.
                int timeout = ReceivePollTimeDefault;

                do
                {
                    try
                    {
                        if (m_sock.Poll(timeout, System.Net.Sockets.SelectMode.SelectRead))
                        {
                            size = m_sock.Receive(m_buffer);

                            if (size == 0)
                            {
                                // connection shutdown
                                run = false;
                                break;
                            }
                            receiveData = true;
                            ms.Write(m_buffer, 0, size);
                        }
                        else
                        {
                            // either no data or connection shutdown
                            break;
                        }
                    }
                    catch (System.Exception)
                    {
                        run = false;
                        break;
                    }

                    // Reading goes on only while a receive filled the whole buffer: if reads
                    // return 16384 then 3616 bytes, all 20000 go out as one stream.
                    timeout = 0;

                } while (size == m_buffer.Length); // if the buffer isn't full

                // Each batch becomes a separate MCP stream with its own transaction id; the
                // MemoryStream is disposed after SendStream returns and a new one is made on the
                // next pass.
                if (receiveData)
                {
                    ms.Position = 0;
                    m_sender.SendStream(ms);

                    ms.Dispose();
                    ms = null;
                    receiveData = false;
                }
            }//while run

            // m_sock is set to null so send returns false afterward; Disconnected is raised on
            // this receive thread.
            m_sock.Disconnect(false);
            m_sock.Close();
            m_sock = null;

            if (Disconnected != null)
            {
                Disconnected(this, null);
            }
        }
    }

    /// <summary>
    /// Class <c>McpStream</c> provides an easy to use interface for creating 
    /// a connection to the client serial port
    /// </summary>
    public class McpStream : McpBase
    {
        #region events

        public event System.EventHandler Connected;
        public event System.EventHandler Rejected;
        public event EventHandler StreamComplete;
        
        #endregion

        #region fields

        private McpSender m_Sender;
        private McpReceiver m_Receiver;

        private ushort m_DestinationAppId;

        private MultiplexerClient client;

        private static int streamId = 0;

        #endregion

        public McpStream(ushort thisAppId, ushort destinationAppId)
        {
            m_DestinationAppId = destinationAppId;

            client = new MultiplexerClient(thisAppId, "GalraZoMultiplexer");
            client.Rejected += new EventHandler(SendRejectEvent);
            client.Connected += new EventHandler(SendConnectEvent);
            client.Disconnected += new EventHandler(Event_Client_Disconnected);

            m_Receiver = new McpReceiver(ref client);
            m_Sender = new McpSender(ref client);

            m_Receiver.StreamComplete += new EventHandler(SendStreamCompleteEvent);
            client.StartConnect();
        }

        /// <summary>
        /// Raised when the link to multiplexer is closed
        /// </summary>
        private void Event_Client_Disconnected(Object sender, EventArgs e)
        {
            // Starts connecting again each time the client reports a disconnect.
            client.StartConnect();
        }

        /// <summary>
        /// Uploads a stream to the remote device
        /// </summary>
        /// <param name="stream">The stream to send</param>
        public void SendStream(Stream stream)
        {
            // The name, built from the static streamId, reaches the receiver inside the
            // announcement's description.
            m_Sender.send(stream, "stream" + streamId.ToString(), m_DestinationAppId);
        }

        /// <summary>
        /// Passes on the receiver as sender; e is a StreamCompleteEventArgs, so handlers cast it to
        /// read the data.
        /// </summary>
        private void SendStreamCompleteEvent(object sender, EventArgs e)
        {
            if (StreamComplete != null)
            {
                StreamComplete(sender, e);
            }
        }

        private void SendRejectEvent(object sender, System.EventArgs e)
        {
            if (Rejected != null)
            {
                Rejected(sender, e);
            }
        }
        
        private void SendConnectEvent(object sender, System.EventArgs e)
        {
            if (Connected != null)
            {
                Connected(sender, e);
            }
        }

        public bool IsConnected
        {
            get
            {
                return client.IsConnected;
            }
        }
    }

    #region structs

    /// <summary>
    /// The size is the exact byte count the receiver waits for before completing the stream; name
    /// holds UTF-8 bytes from McpSender.
    /// </summary>
    public struct MCPFileDescription
    {
        public ushort transactionId;
        public UInt32 size;      
        public Byte[] name;
    }

    public struct MCPPacket
    {
        /// <summary>
        /// Either a flag from 0 to 4 or a data packet's transaction id above 4, written in host
        /// byte order.
        /// </summary>
        public ushort id;
        public Byte[] data;
    }
    #endregion
}
