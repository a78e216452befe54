#region Using Directives

using System.ComponentModel;
using System.Runtime.InteropServices;

using CompanionLib;
using GoFlight.MCAudio;
using System.Timers;

using Timer = System.Timers.Timer;

#endregion

namespace SentinelSystemControl.Audio
{
    public class Session
    {
        public int Id;
        public string Name;
        public int Volume;
        public bool Mute;
        public string Description;
        public string IconPath;
        public int ProcessID;
        public bool Master;

        public Session()
        {
            Id = -1;
            Name = "";
            Volume = 0;
            Mute = false;
            Description = "NoDescription";
            Master = false;
        }

        public Session(string name, int vol, bool mute, int id, string description, bool master)
        {
            Id = id;
            Name = name;
            Volume = vol;
            Mute = mute;
            Description = description;
            Master = master;
        }
    }

    class AudioGroup : ApiObjectGroup
    {
        internal const string VOLUME_KEY = "volume";
        internal const string MUTE_KEY = "mute";
        internal const string SESSION_KEY = "id";

        CompanionClass m_Companion;

        public AudioGroup(CompanionClass companion, string ownerName) : base(companion.Client, "Audio", ownerName)
        {
            try
            {
                m_Companion = companion;
                TryToAddObject(new SessionAudio(m_Companion, OwnerName));
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                //Cannot access the comm sub-system
            }
        }
    }
}
