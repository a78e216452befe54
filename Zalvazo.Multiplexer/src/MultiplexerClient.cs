using System;
using System.Linq;
using System.Threading;
using Zalvazo.Pipes;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// An application's link to the multiplexer service under its app id. StartConnect registers
    /// the app id on the service's pipe; once accepted, packets go over the app's own pipe pair
    /// "name\appId", and Connected fires when the service says that it serves that pipe. A dropped
    /// link comes as a packet with IsDisconnect, then Disconnected.
    /// </summary>
    public class MultiplexerClient
    {
        private const int AnswerTimeoutMilliseconds = 5000;
        private const int RegisterTimeoutMilliseconds = 2000;
        private static readonly object s_registerLock = new object();
        private const int RetryMilliseconds = 500;

        private readonly ushort m_appId;
        private readonly string m_multiplexerName;
        private FullDuplexNamedPipe m_pipe;
        private MultiPacketReader m_reader;
        private readonly ManualResetEvent m_ready = new ManualResetEvent(false);

        public MultiplexerClient(ushort appId, string multiplexerName)
        {
            m_appId = appId;
            m_multiplexerName = multiplexerName;
        }

        public event EventHandler Connected;
        public event EventHandler Rejected;
        public event EventHandler Disconnected;
        public event EventHandler<MultiPacketEventArgs> MessageReceived;

        public ushort AppId
        {
            get { return m_appId; }
        }

        public bool IsConnected
        {
            get
            {
                FullDuplexNamedPipe pipe = m_pipe;
                try
                {
                    return pipe != null && m_ready.WaitOne(0) && pipe.IsConnected;
                }
                catch (NullReferenceException)
                {
                    return false;
                }
            }
        }

        public void StartConnect()
        {
            Thread thread = new Thread(Thread_Connect);
            thread.IsBackground = true;
            thread.Name = "MultiplexerClient connect " + m_appId;
            thread.Start();
        }

        public bool Write(ushort toAppId, byte[] data)
        {
            FullDuplexNamedPipe pipe = m_pipe;
            if (pipe == null || !IsConnected)
            {
                return false;
            }
            return pipe.Write(new MultiPacket(m_appId, toAppId, data).Serialize());
        }

        public void Close()
        {
            FullDuplexNamedPipe pipe = m_pipe;
            m_pipe = null;
            if (pipe != null)
            {
                pipe.Close();
            }
        }

        /// <summary>
        /// Registers on the service's pipe until it answers, then connects the app's own pipe.
        /// </summary>
        private void Thread_Connect()
        {
            bool? accepted = null;
            while (accepted == null)
            {
                accepted = Register();
                if (accepted == null)
                {
                    Thread.Sleep(RetryMilliseconds);
                }
            }

            if (accepted == false)
            {
                if (Rejected != null) Rejected(this, EventArgs.Empty);
                return;
            }

            m_reader = new MultiPacketReader();
            FullDuplexNamedPipe pipe = new FullDuplexNamedPipe(m_multiplexerName + "\\" + m_appId, Event_Receive, false);
            if (!pipe.Connect())
            {
                pipe.Close();
                if (Disconnected != null) Disconnected(this, EventArgs.Empty);
                return;
            }
            m_ready.Reset();
            m_pipe = pipe;
            pipe.Read();
            if (m_ready.WaitOne(AnswerTimeoutMilliseconds))
            {
                if (Connected != null) Connected(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// True when accepted, false when rejected, null when the service could not be asked. The
        /// answer is acknowledged and the service's closing of its registration pipe awaited, so
        /// the next registration finds the service's next pipe; registrations of one process are
        /// made one at a time.
        /// </summary>
        private bool? Register()
        {
            lock (s_registerLock)
            {
                bool? answer = null;
                MultiPacketReader reader = new MultiPacketReader();
                ManualResetEvent answered = new ManualResetEvent(false);
                ManualResetEvent closed = new ManualResetEvent(false);
                byte[] registration = new MultiPacket(m_appId, 0, null).Serialize();
                using (FullDuplexNamedPipe lobby = new FullDuplexNamedPipe(m_multiplexerName, (sender, e) =>
                    {
                        if (e.Size == 0)
                        {
                            answered.Set();
                            closed.Set();
                            return;
                        }
                        // Clients of several processes registering at once may get each other's
                        // pipes: an answer for another app id is not taken, and the registration
                        // is tried again.
                        foreach (MultiPacket packet in reader.Add(e.Data, e.Size).Where(p => p.DestinationAppId == m_appId))
                        {
                            answer = packet.Data.Count > 0 && packet.Data[0] == MultiplexerService.AcceptAnswer;
                            answered.Set();
                        }
                    }, false))
                {
                    if (!lobby.Connect())
                    {
                        return null;
                    }
                    lobby.Read();
                    lobby.Write(registration);
                    if (answered.WaitOne(RegisterTimeoutMilliseconds) && answer != null)
                    {
                        lobby.Write(registration);
                        closed.WaitOne(RegisterTimeoutMilliseconds);
                    }
                }
                return answer;
            }
        }

        private void Event_Receive(object sender, DataEventArgs e)
        {
            if (e.Size == 0)
            {
                if (m_pipe == null)
                {
                    return;
                }
                m_pipe = null;
                ((FullDuplexNamedPipe)sender).Close();
                MultiPacket disconnect = new MultiPacket();
                disconnect.Deserialize(e.Data, 0);
                if (MessageReceived != null) MessageReceived(this, new MultiPacketEventArgs(disconnect));
                if (Disconnected != null) Disconnected(this, EventArgs.Empty);
                return;
            }

            foreach (MultiPacket packet in m_reader.Add(e.Data, e.Size))
            {
                // The service's first packet on the pipe only says that it serves the pipe.
                if (!m_ready.WaitOne(0))
                {
                    m_ready.Set();
                    continue;
                }
                if (MessageReceived != null) MessageReceived(this, new MultiPacketEventArgs(packet));
            }
        }
    }
}
