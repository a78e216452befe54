using System.Diagnostics;

using CompanionLib;

namespace SentinelSystemControl
{
    class Program
    {
        /// <summary>
        /// ExitFlag is set from the Rejected callback and read by the Main loop, so every access
        /// goes through m_Lock.
        /// </summary>
        public static bool ExitFlag
        {
            get { lock (m_Lock) { return m_ExitFlag; } }
            set { lock (m_Lock) { m_ExitFlag = value; } }
        }
        static object m_Lock = new object();
        static bool m_ExitFlag;

        static void Main(string[] args)
        {
            SystemCompanion control = new SystemCompanion("GalraZoMultiplexer", 100);

            // CheckEvents blocks on EventReady, so the loop does not spin; Rejected sets the flag
            // and then signals.
            while (!ExitFlag)
            {
                control.CheckEvents();
            }
            // The process is killed rather than left to return from Main.
            Process.GetCurrentProcess().Kill();
        }
    }
}
