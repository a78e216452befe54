using System;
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
                    return pipe != null && pipe.IsConnected;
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
        /// True when accepted, false when rejected, null when the service could not be asked.
        /// </summary>
        private bool? Register()
        {
            bool? answer = null;
            MultiPacketReader reader = new MultiPacketReader();
            ManualResetEvent answered = new ManualResetEvent(false);
            using (FullDuplexNamedPipe lobby = new FullDuplexNamedPipe(m_multiplexerName, (sender, e) =>
                {
                    if (e.Size == 0)
                    {
                        answered.Set();
                        return;
                    }
                    foreach (MultiPacket packet in reader.Add(e.Data, e.Size))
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
                lobby.Write(new MultiPacket(m_appId, 0, null).Serialize());
                answered.WaitOne(AnswerTimeoutMilliseconds);
            }
            return answer;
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
