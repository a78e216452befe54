using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;


namespace SentinelSystemControl.Audio
{
    using MCAudio;

    /// <summary>
    /// Tracks audio sessions by Id, with fixed entries 1 for master volume and 2 for the
    /// microphone, and pushes only changed volume or mute values to observers.
    /// </summary>
    class SessionAudio : CompanionLib.ApiSubjectObject
    {
        /// <summary>
        /// The two timing constants are not read anywhere in this class.
        /// </summary>
        const int SessionsUpdate_PollTime = 500;
        const int Notify_UpdateTime = 30;
        const int MIKE_AUDIO_SESSION = 2;
        const int MASTER_AUDIO_SESSION = 1;

        CompanionLib.CompanionClass m_Companion;

        public SessionAudio(CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "Sessions", ownerName)
        {
            m_Companion = companion;
            TryToAddMethod("Volume", new CompanionLib.ApiObject.Method(Volume));
            TryToAddMethod("Mute", new CompanionLib.ApiObject.Method(Mute));
            Audio.Instance.OnVolumeSessionChanged += Notify;
            Audio.Instance.OnMasterVolumeChanged += NotifyMasterVol;
            Audio.Instance.OnMicrophoneVolumeChanged += NotifyMasterMike;
            Audio.Instance.OnEndpointChanged += NotifyEndpointChanged;
            if (CheckForSessionsChange())
            {
                SendSessionsData();
            }
        }

        /// <summary>
        /// Sends every tracked session in one message. The snapshot and the send both happen under
        /// the lock, so they match a single state.
        /// </summary>
        public void SendSessionsData()
        {
            var command = new CompanionLib.DataDictionary();
            lock (this)
            {
                foreach (var state in sessionStates.Values.ToArray())
                {
                    command.Add(state.session.Id.ToString(), state.session);
                }
                NotifyObservers(ref command);
            }
        }

        /// <summary>
        /// A newly registered observer immediately receives the full session list.
        /// </summary>
        protected override void Register(ref CompanionLib.DataDictionary data)
        {
            base.Register(ref data);
            SendSessionsData();
        }

        /// <summary>
        /// On an endpoint change the list is rebuilt and sent, then EventReady is signalled to wake
        /// the CheckEvents loop.
        /// </summary>
        public void NotifyEndpointChanged()
        {
            if (CheckForSessionsChange())
            {
                SendSessionsData();
            }
            m_Companion.EventReady.Set();
        }

        /// <summary>
        /// Keys 1 and 2 always exist after CheckForSessionsChange, since every rebuild re-adds
        /// them.
        /// </summary>
        private void NotifyMasterVol(int vol, bool mute)
        {
            lock (this)
            {
                sessionStates[MASTER_AUDIO_SESSION].session.Volume = Audio.Instance.MasterVolume;
                sessionStates[MASTER_AUDIO_SESSION].session.Mute = Audio.Instance.Mute;
            }
            Notify();
        }
        private void NotifyMasterMike(int vol, bool mute)
        {
            lock (this)
            {
                sessionStates[MIKE_AUDIO_SESSION].session.Volume = Audio.Instance.MicrophoneVolume;
                sessionStates[MIKE_AUDIO_SESSION].session.Mute = Audio.Instance.MicrophoneMute;
            }
            Notify();
        }
        /// <summary>
        /// Events for Ids that are not tracked are ignored, but the change scan below still runs.
        /// </summary>
        private void Notify(AudioControl session)
        {
            lock (this)
            {
                if (sessionStates.ContainsKey(session.Id))
                {
                    sessionStates[session.Id].session.Volume = session.VolumePercent;
                    sessionStates[session.Id].session.Mute = session.Mute;
                }
            }
            Notify();
        }

        /// <summary>
        /// Sends one "update" per session whose volume or mute differs from what was last sent,
        /// then records the sent values. A new entry starts with lastTransmittedVolume -1, so its
        /// first scan always sends it.
        /// </summary>
        private void Notify()
        {
            lock (this)
            {
                foreach (var state in sessionStates.Values.ToArray())
                {
                    if ((state.session.Volume != state.lastTransmittedVolume)
                        || state.session.Mute != state.lastTransmittedMuteState)
                    {
                        var command = new CompanionLib.DataDictionary();
                        command.Add(state.session.Id.ToString(), state.session);
                        NotifyObservers("update", ref command);
                        GC.Collect();
                        state.lastTransmittedVolume = state.session.Volume;
                        state.lastTransmittedMuteState = state.session.Mute;
                    }
                }
            }
        }

        /// <summary>
        /// Matches on the string form of the Id, so a request Id of 7 or "7" finds session 7.
        /// Returns null when none match or the list is null; sessions that throw while being read
        /// are skipped.
        /// </summary>
        AudioControl GetSessionById(Object sessionId)
        {
            List<AudioControl> list = Audio.Instance.GetSessionList();
            AudioControl master = null;

            if (list != null)
            {
                foreach (var s in list.ToArray())
                {
                    try
                    {
                        if (s.Id.ToString() == sessionId.ToString())
                        {
                            master = s;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return master;
        }

        internal class SessionState
        {
            public Session session;
            public int lastTransmittedVolume;
            public bool lastTransmittedMuteState;
        }
        Dictionary<int, SessionState> sessionStates = new Dictionary<int, SessionState>();
        object _lock = new object();

        /// <summary>
        /// Rebuilds sessionStates from scratch, so transmission history is lost and the next Notify
        /// resends everything. Always returns true, since someChanges starts true.
        /// </summary>
        protected bool CheckForSessionsChange()
        {
            bool someChanges = true;

            Audio.Instance.EnumerateSessions();

            lock (this)
            {
                // Records the Ids that are still live, so stale entries can be dropped below.
                Dictionary<int, bool> active = new Dictionary<int, bool>();
                sessionStates.Clear();
                SessionState ss = new SessionState();
                ss.lastTransmittedVolume = -1;
                ss.session = new Session("Master Volume", Audio.Instance.MasterVolume, Audio.Instance.Mute, MASTER_AUDIO_SESSION, "Master Volume Session", true);
                sessionStates.Add(MASTER_AUDIO_SESSION, ss);
                ss = new SessionState();
                ss.lastTransmittedVolume = -1;
                ss.session = new Session("Master Microphone", Audio.Instance.MicrophoneVolume, Audio.Instance.MicrophoneMute, MIKE_AUDIO_SESSION, "Master Mute Session", true);
                sessionStates.Add(MIKE_AUDIO_SESSION, ss);

                List<AudioControl> list = Audio.Instance.GetSessionList();
                if (list != null)
                {
                    foreach (var s in list.ToArray())
                    {
                        Process proc = null;
                        // Skips sessions whose process cannot be opened or has exited;
                        // system-sound sessions skip this check.
                        if (!s.IsSystemSoundSession)
                        {
                            try
                            {
                                proc = Process.GetProcessById((int)s.Session.ProcessID);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                        }

                        try
                        {
                            if (!s.IsSystemSoundSession)
                            {
                                if ((proc == null || proc.HasExited))
                                {
                                    continue;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (proc != null)
                            {
                                proc.Dispose();
                            }
                        }

                        if (!active.ContainsKey(s.Id))
                        {
                            active.Add(s.Id, true);
                        }
                        if (!sessionStates.ContainsKey(s.Id))
                        {
                            ss = new SessionState();
                            ss.lastTransmittedVolume = -1;
                            ss.session = new Session(s.DisplayName, s.VolumePercent, s.Mute, s.Id, s.Description, false);
                            ss.session.IconPath = s.Session.IconPath;
                            ss.session.ProcessID = (int)s.Session.ProcessID;
                            // With no icon path reported, the process executable is used instead;
                            // a failure leaves the path empty.
                            if (ss.session.IconPath == "")
                            {
                                try
                                {
                                    using (Process owner = Process.GetProcessById((int)s.Session.ProcessID))
                                    {
                                        ss.session.IconPath = owner.MainModule.FileName;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            sessionStates.Add(s.Id, ss);
                            someChanges = true;
                        }
                        if (sessionStates[s.Id].session.Name != s.DisplayName)
                        {
                            sessionStates[s.Id].session.Name = s.DisplayName;
                            someChanges = true;
                        }
                        if (sessionStates[s.Id].session.Description != s.Description)
                        {
                            sessionStates[s.Id].session.Description = s.Description;
                            someChanges = true;
                        }
                    }
                }

                //remove removed sessions
                foreach (var key in sessionStates.Keys.ToArray())
                {
                    // Master entries 1 and 2 are never removed here.
                    if (sessionStates[key].session.Master)
                    {
                        sessionStates[key].session.Volume = sessionStates[key].session.Volume;
                        sessionStates[key].session.Mute = sessionStates[key].session.Mute;
                    }
                    else
                    {
                        if (!active.ContainsKey(key))
                        {
                            sessionStates.Remove(key);
                            someChanges = true;
                        }
                    }
                }
            }
            return someChanges;
        }

        /// <summary>
        /// Sets when "volume" parses, else returns a value. For an ordinary session the returned
        /// value is relative to master: 25 under master 50 gives 50. A master of 0 gives Infinity
        /// or NaN.
        /// </summary>
        private void Volume(ref CompanionLib.DataDictionary data)
        {
            if (data.Count > 0)
            {
                lock (this)
                {
                    Object val, sess;
                    if (data.TryGetValue("id", out sess))
                    {
                        AudioControl s = GetSessionById(sess);
                        if (s != null)
                        {
                            // We have a match!
                            if (data.TryGetValue("volume", out val))
                            {
                                // a request to set the volume
                                int volume = s.VolumePercent;
                                if (Int32.TryParse(val.ToString(), out volume))
                                {
                                    s.VolumePercent = volume;
                                }
                                data.Remove("volume");
                            }
                            else
                            {
                                // a request to get the volume
                                // just add the current volume to the dictionary
                                data.Add("volume", ((float)s.VolumePercent / (float)Audio.Instance.MasterVolume) * 100f);
                            }
                        }
                        else
                        {
                            // Ids 1 and 2 are not audio sessions, so they go straight to the
                            // master and microphone levels.
                            if (MASTER_AUDIO_SESSION.ToString().Equals(sess.ToString()))
                            {
                                if (data.TryGetValue("volume", out val))
                                {
                                    int volume = Audio.Instance.MasterVolume;
                                    if (Int32.TryParse(val.ToString(), out volume))
                                    {
                                        Audio.Instance.MasterVolume = volume;
                                    }
                                    data.Remove("volume");
                                }
                                else
                                {
                                    data.Add("volume", Audio.Instance.MasterVolume);
                                }
                            }
                            if (MIKE_AUDIO_SESSION.ToString().Equals(sess.ToString()))
                            {
                                if (data.TryGetValue("volume", out val))
                                {
                                    int volume = Audio.Instance.MicrophoneVolume;
                                    if (Int32.TryParse(val.ToString(), out volume))
                                    {
                                        Audio.Instance.MicrophoneVolume = volume;
                                    }
                                    data.Remove("volume");
                                }
                                else
                                {
                                    data.Add("volume", Audio.Instance.MicrophoneVolume);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors Volume for mute.
        /// </summary>
        private void Mute(ref CompanionLib.DataDictionary data)
        {
            if (data.Count > 0)
            {
                Object val, sess;
                if (data.TryGetValue("id", out sess))
                {
                    lock (this)
                    {
                        AudioControl s = GetSessionById(sess);
                        if (s != null)
                        {
                            // We have a match!
                            if (data.TryGetValue("mute", out val))
                            {
                                // a request to set mute
                                bool mute = s.Mute;
                                if (Boolean.TryParse(val.ToString(), out mute))
                                {
                                    s.Mute = mute;
                                }
                                data.Remove("mute");
                            }
                            else
                            {
                                data.Add("mute", s.Mute);
                            }
                        }
                        else
                        {
                            if (MASTER_AUDIO_SESSION.ToString().Equals(sess.ToString()))
                            {
                                if (data.TryGetValue("mute", out val))
                                {
                                    bool mute;
                                    if (Boolean.TryParse(val.ToString(), out mute))
                                    {
                                        Audio.Instance.Mute = mute;
                                    }
                                    data.Remove("mute");
                                }
                                else
                                {
                                    data.Add("mute", Audio.Instance.Mute);
                                }
                            }
                            if (MIKE_AUDIO_SESSION.ToString().Equals(sess.ToString()))
                            {
                                if (data.TryGetValue("mute", out val))
                                {
                                    bool mute;
                                    if (Boolean.TryParse(val.ToString(), out mute))
                                    {
                                        Audio.Instance.MicrophoneMute = mute;
                                    }
                                    data.Remove("mute");
                                }
                                else
                                {
                                    data.Add("mute", Audio.Instance.MicrophoneMute);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
