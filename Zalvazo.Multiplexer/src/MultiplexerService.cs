using System;
using System.Collections.Generic;
using System.Threading;
using Zalvazo.Pipes;

namespace Zalvazo.Multiplexer
{
    /// <summary>
    /// The multiplexer service. Clients register their app id on the pipe named after the service
    /// and are answered with one byte, AcceptAnswer or RejectAnswer; an accepted client then talks
    /// over its own pipe "name\appId", where the service first sends AcceptAnswer once it serves
    /// it. Each packet goes to the client whose app id it names, else to the bulk device endpoints;
    /// what a device sends goes to the client that its packet names.
    /// </summary>
    public class MultiplexerService : IDisposable
    {
        public const byte RejectAnswer = 0;
        public const byte AcceptAnswer = 1;

        private readonly string m_name;
        private readonly Dictionary<ushort, ClientDetails> m_clients = new Dictionary<ushort, ClientDetails>();
        private readonly Dictionary<ushort, MultiPacketReader> m_deviceReaders = new Dictionary<ushort, MultiPacketReader>();
        private readonly BulkEnumerator m_bulk = new BulkEnumerator();
        private volatile bool m_run;
        private Thread m_lobbyThread;

        public MultiplexerService(string name)
        {
            m_name = name;
        }

        public BulkEnumerator Devices
        {
            get { return m_bulk; }
        }

        public void Start()
        {
            m_run = true;
            m_bulk.ReceiveData += Event_DeviceData;
            m_bulk.Start();
            m_lobbyThread = new Thread(Thread_Lobby);
            m_lobbyThread.IsBackground = true;
            m_lobbyThread.Name = "Multiplexer lobby";
            m_lobbyThread.Start();
        }

        public void Dispose()
        {
            m_run = false;
            m_bulk.Stop();
            lock (m_clients)
            {
                foreach (ClientDetails client in m_clients.Values)
                {
                    client.Pipe.Close();
                }
                m_clients.Clear();
            }
        }

        /// <summary>
        /// Takes one registration at a time on the service's own pipe.
        /// </summary>
        private void Thread_Lobby()
        {
            while (m_run)
            {
                MultiPacketReader reader = new MultiPacketReader();
                MultiPacket registration = null;
                int packets = 0;
                AutoResetEvent received = new AutoResetEvent(false);
                using (FullDuplexNamedPipe lobby = new FullDuplexNamedPipe(m_name, (sender, e) =>
                    {
                        foreach (MultiPacket packet in reader.Add(e.Data, e.Size))
                        {
                            registration = packet;
                            packets++;
                        }
                        if (registration != null || e.Size == 0)
                        {
                            received.Set();
                        }
                    }, true))
                {
                    if (!lobby.Connect())
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    lobby.Read();
                    received.WaitOne(5000);
                    if (registration != null)
                    {
                        ushort appId = registration.SourceAppId;
                        FullDuplexNamedPipe accepted = Accept(appId, registration.Version);
                        lobby.Write(new MultiPacket(0, appId, new byte[] { accepted != null ? AcceptAnswer : RejectAnswer }).Serialize());
                        // The client acknowledges the answer (or closes its end) before this
                        // pipe closes for the next registration; a client that took no answer
                        // registers again, so its acceptance is undone.
                        received.WaitOne(5000);
                        if (accepted != null && packets < 2)
                        {
                            RemoveClient(appId, accepted);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The pipe made for the client, or null when its app id is already connected.
        /// </summary>
        private FullDuplexNamedPipe Accept(ushort appId, MultiPacket.PacketVersion version)
        {
            lock (m_clients)
            {
                if (m_clients.ContainsKey(appId))
                {
                    return null;
                }
                MultiPacketReader reader = new MultiPacketReader();
                FullDuplexNamedPipe pipe = null;
                pipe = new FullDuplexNamedPipe(m_name + "\\" + appId, (sender, e) => Event_ClientData(appId, pipe, reader, e), true);
                if (!pipe.CreatePipes())
                {
                    return null;
                }
                m_clients.Add(appId, new ClientDetails(appId, version, pipe));
                Thread connect = new Thread(() =>
                {
                    if (pipe.Connect())
                    {
                        pipe.Read();
                        // Tells the client that its pipe is served from now on.
                        pipe.Write(new MultiPacket(0, appId, new byte[] { AcceptAnswer }).Serialize(version));
                    }
                    else
                    {
                        RemoveClient(appId, pipe);
                    }
                });
                connect.IsBackground = true;
                connect.Start();
                return pipe;
            }
        }

        private void RemoveClient(ushort appId, FullDuplexNamedPipe pipe)
        {
            lock (m_clients)
            {
                ClientDetails client;
                if (m_clients.TryGetValue(appId, out client) && client.Pipe == pipe)
                {
                    m_clients.Remove(appId);
                }
            }
            pipe.Close();
            m_bulk.ClearPausedAppIdPackets(appId);
        }

        private void Event_ClientData(ushort appId, FullDuplexNamedPipe pipe, MultiPacketReader reader, DataEventArgs e)
        {
            if (e.Size == 0)
            {
                RemoveClient(appId, pipe);
                return;
            }

            ClientDetails sender;
            lock (m_clients)
            {
                if (!m_clients.TryGetValue(appId, out sender))
                {
                    return;
                }
            }

            foreach (MultiPacket packet in reader.Add(e.Data, e.Size))
            {
                if (!SendToClient(packet))
                {
                    m_bulk.Write(sender.IsSupportedDevice, packet.CommsEndPointId, packet.Serialize());
                }
            }
        }

        /// <summary>
        /// Writes the packet to the client whose app id it names, in that client's header version.
        /// </summary>
        private bool SendToClient(MultiPacket packet)
        {
            ClientDetails client;
            lock (m_clients)
            {
                if (!m_clients.TryGetValue(packet.DestinationAppId, out client))
                {
                    return false;
                }
            }
            client.Pipe.Write(packet.Serialize(client.Version));
            return true;
        }

        private void Event_DeviceData(object sender, DataEventArgs e)
        {
            EndPoint endpoint = (EndPoint)sender;
            MultiPacketReader reader;
            lock (m_deviceReaders)
            {
                if (!m_deviceReaders.TryGetValue(endpoint.Id, out reader))
                {
                    reader = new MultiPacketReader();
                    m_deviceReaders.Add(endpoint.Id, reader);
                }
            }

            foreach (MultiPacket packet in reader.Add(e.Data, e.Size))
            {
                packet.CommsEndPointId = endpoint.Id;
                SendToClient(packet);
            }
        }
    }
}
