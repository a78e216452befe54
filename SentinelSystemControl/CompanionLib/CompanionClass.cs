using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Zalvazo.Multiplexer;

namespace CompanionLib
{
    /// <summary>
    /// A companion program: a multiplexer client under its app id whose groups of objects answer
    /// commands. A command "companion.group.object.method {json}" from an app calls that method with
    /// the JSON's data and the sender's id under ApiSubjectObject.APP_ID_KEY; the data left after
    /// the call, unless empty, goes back to the sender in the same form.
    /// </summary>
    public class CompanionClass
    {
        private readonly Dictionary<string, ApiObjectGroup> m_Groups = new Dictionary<string, ApiObjectGroup>();
        private readonly Queue<MultiPacket> m_Received = new Queue<MultiPacket>();

        public CompanionClass(string name, string multiplexerName, ushort appId)
        {
            Name = name;
            EventReady = new AutoResetEvent(false);
            Client = new MultiplexerClient(appId, multiplexerName);
            Client.Connected += Connected;
            Client.Rejected += Rejected;
            Client.MessageReceived += Event_MessageReceived;
            Client.StartConnect();
        }

        public string Name { get; private set; }

        public MultiplexerClient Client { get; private set; }

        /// <summary>
        /// Set when something is ready for CheckEvents.
        /// </summary>
        public AutoResetEvent EventReady { get; private set; }

        public bool TryToAddObject(ApiObjectGroup group)
        {
            string key = group.Name.ToLowerInvariant();
            lock (m_Groups)
            {
                if (m_Groups.ContainsKey(key))
                {
                    return false;
                }
                m_Groups.Add(key, group);
                return true;
            }
        }

        /// <summary>
        /// Handles the commands received since the last call.
        /// </summary>
        public virtual void CheckEvents()
        {
            while (true)
            {
                MultiPacket packet;
                lock (m_Received)
                {
                    if (m_Received.Count == 0)
                    {
                        return;
                    }
                    packet = m_Received.Dequeue();
                }
                Handle(packet.SourceAppId, packet.ToString() ?? "");
            }
        }

        protected virtual void Connected(object sender, EventArgs e)
        {
        }

        protected virtual void Rejected(object sender, EventArgs e)
        {
        }

        private void Event_MessageReceived(object sender, MultiPacketEventArgs e)
        {
            if (e.Message.IsDisconnect)
            {
                return;
            }
            lock (m_Received)
            {
                m_Received.Enqueue(e.Message);
            }
            EventReady.Set();
        }

        private void Handle(ushort fromAppId, string command)
        {
            int space = command.IndexOf(' ');
            string path = (space < 0 ? command : command.Substring(0, space)).Trim().ToLowerInvariant();
            string[] names = path.Split('.');
            if (names.Length != 4 || names[0] != Name.ToLowerInvariant())
            {
                return;
            }

            ApiObjectGroup group;
            lock (m_Groups)
            {
                m_Groups.TryGetValue(names[1], out group);
            }
            ApiObject apiObject = group == null ? null : group.Find(names[2]);
            if (apiObject == null)
            {
                return;
            }

            DataDictionary data;
            try
            {
                data = DataDictionary.FromJson(space < 0 ? null : command.Substring(space + 1));
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return;
            }
            data[ApiSubjectObject.APP_ID_KEY] = fromAppId;

            if (apiObject.Call(names[3], ref data) && data.Count > 0)
            {
                Client.Write(fromAppId, Encoding.UTF8.GetBytes(path + " " + Serialise.ToJson(data)));
            }
        }
    }
}
