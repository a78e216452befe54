using System;
using System.Collections.Generic;
using System.Text;
using Zalvazo.Multiplexer;

namespace CompanionLib
{
    /// <summary>
    /// An object of a group, whose methods are called by name; a command is
    /// "companion.group.object.method {json}", all names in lower case.
    /// </summary>
    public class ApiObject
    {
        public delegate void Method(ref DataDictionary data);

        protected MultiplexerClient m_Client;
        private readonly Dictionary<string, Method> m_Methods = new Dictionary<string, Method>();

        public ApiObject(MultiplexerClient client, string name, string ownerName)
        {
            m_Client = client;
            Name = name;
            OwnerName = ownerName;
        }

        public string Name { get; private set; }

        public string OwnerName { get; private set; }

        /// <summary>
        /// "companion.group.object", set when a group takes the object.
        /// </summary>
        public string Path { get; internal set; }

        public bool TryToAddMethod(string name, Method method)
        {
            string key = name.ToLowerInvariant();
            if (m_Methods.ContainsKey(key))
            {
                return false;
            }
            m_Methods.Add(key, method);
            return true;
        }

        /// <summary>
        /// Calls the named method; false when this object has no such method.
        /// </summary>
        internal virtual bool Call(string method, ref DataDictionary data)
        {
            Method call;
            if (!m_Methods.TryGetValue(method, out call))
            {
                return false;
            }
            call(ref data);
            return true;
        }

        protected bool Write(ushort appId, string message)
        {
            return m_Client.Write(appId, Encoding.UTF8.GetBytes(message));
        }
    }

    /// <summary>
    /// An object that apps observe: "register" makes the asking app an observer, and
    /// NotifyObservers sends to every observer in the command form.
    /// </summary>
    public class ApiSubjectObject : ApiObject
    {
        /// <summary>
        /// The data key that holds the asking app's id, as a ushort.
        /// </summary>
        public const string APP_ID_KEY = "appId";
        public const string REGISTER_METHOD = "register";
        public const string NOTIFY_METHOD = "notify";

        private readonly List<ushort> m_Observers = new List<ushort>();

        public ApiSubjectObject(MultiplexerClient client, string name, string ownerName)
            : base(client, name, ownerName)
        {
        }

        public bool Send(ushort appId, string message)
        {
            return Write(appId, message);
        }

        public void NotifyObservers(ref DataDictionary data)
        {
            NotifyObservers(NOTIFY_METHOD, ref data);
        }

        public void NotifyObservers(string method, ref DataDictionary data)
        {
            string message = Path + "." + method.ToLowerInvariant() + " " + Serialise.ToJson(data);
            ushort[] observers;
            lock (m_Observers)
            {
                observers = m_Observers.ToArray();
            }
            foreach (ushort appId in observers)
            {
                Send(appId, message);
            }
        }

        protected virtual void Register(ref DataDictionary data)
        {
            object appId;
            if (data.TryGetValue(APP_ID_KEY, out appId))
            {
                lock (m_Observers)
                {
                    if (!m_Observers.Contains((ushort)appId))
                    {
                        m_Observers.Add((ushort)appId);
                    }
                }
            }
        }

        internal override bool Call(string method, ref DataDictionary data)
        {
            if (method == REGISTER_METHOD)
            {
                Register(ref data);
                return true;
            }
            return base.Call(method, ref data);
        }
    }

    /// <summary>
    /// A named group of objects within a companion.
    /// </summary>
    public class ApiObjectGroup
    {
        private readonly Dictionary<string, ApiObject> m_Objects = new Dictionary<string, ApiObject>();

        public ApiObjectGroup(MultiplexerClient client, string name, string ownerName)
        {
            Client = client;
            Name = name;
            OwnerName = ownerName;
        }

        public MultiplexerClient Client { get; private set; }

        public string Name { get; private set; }

        public string OwnerName { get; private set; }

        public bool TryToAddObject(ApiObject apiObject)
        {
            string key = apiObject.Name.ToLowerInvariant();
            if (m_Objects.ContainsKey(key))
            {
                return false;
            }
            apiObject.Path = (OwnerName + "." + Name + "." + apiObject.Name).ToLowerInvariant();
            m_Objects.Add(key, apiObject);
            return true;
        }

        internal ApiObject Find(string name)
        {
            ApiObject apiObject;
            m_Objects.TryGetValue(name, out apiObject);
            return apiObject;
        }
    }
}
