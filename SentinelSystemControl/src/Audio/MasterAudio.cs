using System;
using System.Collections.Generic;

namespace SentinelSystemControl.Audio
{
    using MCAudio;

    public class MasterAudio : CompanionLib.ApiSubjectObject
    {
        CompanionLib.CompanionClass m_Companion;

        public MasterAudio(CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "Master", ownerName)
        {
            m_Companion = companion;
            TryToAddMethod("Volume", new CompanionLib.ApiObject.Method(Volume));
            TryToAddMethod("Mute", new CompanionLib.ApiObject.Method(Mute));

            Audio.Instance.OnMasterVolumeChanged += Notify;
        }

        /// <summary>
        /// Sets the master volume when a "volume" entry parses as an integer, then always replies
        /// with the current level. A value that does not parse leaves the volume unchanged, but its
        /// key is still removed.
        /// </summary>
        private void Volume(ref CompanionLib.DataDictionary data)
        {
            if (data.Count > 0)
            {
                Object val;

                if (data.TryGetValue("volume", out val))
                {
                    // This starting value is discarded, since TryParse always overwrites it, even
                    // on failure.
                    int volume = Audio.Instance.MasterVolume;
                    if (Int32.TryParse(val.ToString(), out volume))
                    {
                        Audio.Instance.MasterVolume = volume;
                    }
                    data.Remove("volume");
                }
            }

            // Add is reached on every path, including an empty request, so the reply always
            // carries "volume".
            data.Add("volume", Audio.Instance.MasterVolume.ToString());
        }

        /// <summary>
        /// Same pattern as Volume: only "True"/"False" text in either case parses, and the current
        /// state is always returned.
        /// </summary>
        private void Mute(ref CompanionLib.DataDictionary data)
        {
            if (data.Count > 0)
            {
                Object val;

                if (data.TryGetValue("mute", out val))
                {
                    bool mute = Audio.Instance.Mute;
                    if (Boolean.TryParse(val.ToString(), out mute))
                    {
                        Audio.Instance.Mute = mute;
                    }
                    data.Remove("mute");
                }
            }

            data.Add("mute", Audio.Instance.Mute.ToString());
        }

        /// <summary>
        /// A null lastMute forces the first event through, even when it matches the initial volume
        /// of -1.
        /// </summary>
        private Nullable<bool> lastMute = null;
        private int lastVolume = -1;
        /// <summary>
        /// Repeated events with an unchanged volume and mute state are dropped. The Session built
        /// below is never sent to observers.
        /// </summary>
        void Notify(int vol,bool mute)
        {
            if (lastVolume == vol && lastMute.HasValue && lastMute.Value == mute)
            {
                return;
            }
            lastMute = mute;
            lastVolume = vol;
            CompanionLib.DataDictionary command = new CompanionLib.DataDictionary();
            command.Add("1", new Session("Master Volume", vol, mute, 1, "Master Volume Session", true));
            command.Clear();
            command = null;
            GC.Collect();
        }

    }
}
