using System;
using CompanionLib;
using SentinelSystemControl.Infomation;
using SentinelSystemControl.Audio;
using SentinelSystemControl.Device;
using SentinelSystemControl.File;

namespace SentinelSystemControl
{
    /// <summary>
    /// The companion registered as "System". Each group is added independently, so one failing
    /// constructor does not stop the others.
    /// </summary>
    public class SystemCompanion : CompanionClass
    {
        public SystemCompanion(string multiplexerName, ushort appId)
            : base("System", multiplexerName, appId)
        {
            try
            {
                TryToAddObject(new InfoGroup(this, Name));
            }
            catch (Exception)
            {
                //swallow this exception
            }

            try
            {
                TryToAddObject(new AudioGroup(this, Name));
            }
            catch (Exception)
            {
                //swallow this exception
            }

            try
            {
                TryToAddObject(new DeviceGroup(this, Name));
            }
            catch (Exception)
            {
                //swallow this exception
            }

            try
            {
                TryToAddObject(new FileGroup(this, Name));
            }
            catch (Exception)
            {
                //swallow this exception
            }
        }

        /// <summary>
        /// A rejected connection ends the main loop. Signalling after setting the flag wakes the
        /// blocked CheckEvents.
        /// </summary>
        protected override void Rejected(object sender, EventArgs e)
        {
            Program.ExitFlag = true;
            EventReady.Set();
        }
        /// <summary>
        /// Releases the first wait in CheckEvents once connected.
        /// </summary>
        protected override void Connected(object sender, EventArgs e)
        {
            EventReady.Set();
        }

        /// <summary>
        /// This function waits for the event to be ready.
        /// </summary>
        public override void CheckEvents()
        {
            EventReady.WaitOne();
            base.CheckEvents();
        }
    }
}
