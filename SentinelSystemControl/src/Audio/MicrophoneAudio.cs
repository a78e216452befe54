using System;
using System.Collections.Generic;

namespace SentinelSystemControl.Audio
{
    using MCAudio;

    public class MicrophoneAudio : CompanionLib.ApiSubjectObject
    {
        CompanionLib.CompanionClass m_Companion;

        public MicrophoneAudio(CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "Microphone", ownerName)
        {
            m_Companion = companion;
            TryToAddMethod("Volume", new CompanionLib.ApiObject.Method(Volume));
            TryToAddMethod("Mute", new CompanionLib.ApiObject.Method(Mute));

            Audio.Instance.OnMicrophoneVolumeChanged += Notify;
        }

        /// <summary>
        /// Mirrors the master handler for the microphone level: apply a parsable "volume", drop the
        /// key, then reply with the current level.
        /// </summary>
        private void Volume(ref CompanionLib.DataDictionary data)
        {
            if (data.Count > 0)
            {
                Object val;

                if (data.TryGetValue("volume", out val))
                {
                    int volume = Audio.Instance.MicrophoneVolume;
                    if (Int32.TryParse(val.ToString(), out volume))
                    {
                        Audio.Instance.MicrophoneVolume = volume;
                    }
                    data.Remove("volume");
                }
            }

            data.Add("volume", Audio.Instance.MicrophoneVolume.ToString());
        }

        /// <summary>
        /// Applies "mute" only when it parses as a bool; the reply always holds the current
        /// microphone mute state.
        /// </summary>
        private void Mute(ref CompanionLib.DataDictionary data)
        {
            if (data.Count > 0)
            {
                Object val;

                if (data.TryGetValue("mute", out val))
                {
                    bool mute = Audio.Instance.MicrophoneMute;
                    if (Boolean.TryParse(val.ToString(), out mute))
                    {
                        Audio.Instance.MicrophoneMute = mute;
                    }
                    data.Remove("mute");
                }
            }

            data.Add("mute", Audio.Instance.MicrophoneMute.ToString());
        }
        /// <summary>
        /// Reads the live microphone values rather than the event arguments; the built command is
        /// not passed on.
        /// </summary>
        void Notify(int vol, bool mute)
        {
            CompanionLib.DataDictionary command = new CompanionLib.DataDictionary();
            command.Add("2", new Session("Master Microphone", Audio.Instance.MicrophoneVolume, Audio.Instance.MicrophoneMute, 2, "Master Mute Session", true));
        }

    }
}
