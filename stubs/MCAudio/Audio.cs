// STAND-IN for the sound device library (namespaces GoFlight.MCAudio and MCAudio); these machines
// have no sound device. It keeps a master and a microphone level with their mute states, and one
// session, the system sounds (id 3); every change raises the library's change events.
using System;
using System.Collections.Generic;

namespace GoFlight.MCAudio
{
    public delegate void VolumeChangedHandler(int volume, bool mute);
    public delegate void SessionChangedHandler(global::MCAudio.AudioControl session);
    public delegate void EndpointChangedHandler();
}

namespace MCAudio
{
    using GoFlight.MCAudio;

    public class AudioSession
    {
        public uint ProcessID { get; set; }

        public string IconPath { get; set; }
    }

    /// <summary>
    /// One audio session with its own level and mute state.
    /// </summary>
    public class AudioControl
    {
        private int m_volume;
        private bool m_mute;

        public AudioControl(int id, string displayName, string description, bool isSystemSoundSession, AudioSession session)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            IsSystemSoundSession = isSystemSoundSession;
            Session = session;
            m_volume = 100;
        }

        public int Id { get; private set; }

        public string DisplayName { get; private set; }

        public string Description { get; private set; }

        public bool IsSystemSoundSession { get; private set; }

        public AudioSession Session { get; private set; }

        public int VolumePercent
        {
            get { return m_volume; }
            set { m_volume = Math.Max(0, Math.Min(100, value)); Audio.Instance.RaiseSessionChanged(this); }
        }

        public bool Mute
        {
            get { return m_mute; }
            set { m_mute = value; Audio.Instance.RaiseSessionChanged(this); }
        }
    }

    public class Audio
    {
        private static readonly Audio s_instance = new Audio();
        private readonly List<AudioControl> m_sessions = new List<AudioControl>();
        private int m_masterVolume = 50;
        private bool m_mute;
        private int m_microphoneVolume = 50;
        private bool m_microphoneMute;

        public static Audio Instance
        {
            get { return s_instance; }
        }

        public event VolumeChangedHandler OnMasterVolumeChanged;
        public event VolumeChangedHandler OnMicrophoneVolumeChanged;
        public event SessionChangedHandler OnVolumeSessionChanged;
        public event EndpointChangedHandler OnEndpointChanged;

        public int MasterVolume
        {
            get { return m_masterVolume; }
            set { m_masterVolume = Math.Max(0, Math.Min(100, value)); RaiseMaster(); }
        }

        public bool Mute
        {
            get { return m_mute; }
            set { m_mute = value; RaiseMaster(); }
        }

        public int MicrophoneVolume
        {
            get { return m_microphoneVolume; }
            set { m_microphoneVolume = Math.Max(0, Math.Min(100, value)); RaiseMicrophone(); }
        }

        public bool MicrophoneMute
        {
            get { return m_microphoneMute; }
            set { m_microphoneMute = value; RaiseMicrophone(); }
        }

        /// <summary>
        /// Finds the sessions of the sound device; here the system sounds only.
        /// </summary>
        public void EnumerateSessions()
        {
            lock (m_sessions)
            {
                if (m_sessions.Count == 0)
                {
                    m_sessions.Add(new AudioControl(3, "System Sounds", "System Sounds Session", true,
                        new AudioSession { ProcessID = 0, IconPath = "" }));
                }
            }
        }

        public List<AudioControl> GetSessionList()
        {
            lock (m_sessions)
            {
                return new List<AudioControl>(m_sessions);
            }
        }

        internal void RaiseSessionChanged(AudioControl session)
        {
            if (OnVolumeSessionChanged != null) OnVolumeSessionChanged(session);
        }

        private void RaiseMaster()
        {
            if (OnMasterVolumeChanged != null) OnMasterVolumeChanged(m_masterVolume, m_mute);
        }

        private void RaiseMicrophone()
        {
            if (OnMicrophoneVolumeChanged != null) OnMicrophoneVolumeChanged(m_microphoneVolume, m_microphoneMute);
        }
    }
}
