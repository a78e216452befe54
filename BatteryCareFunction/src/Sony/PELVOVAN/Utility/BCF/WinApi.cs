/*
 * Reads the Win32 power status to report whether AC is online, whether the battery is charging,
 * and the charge percentage. It also declares entry points exported by BatteryCare.dll. Each
 * helper fills a fresh SystemPowerStatus with GetSystemPowerStatus and interprets one byte of it.
 */
#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace Sony.PELVOVAN.Utility.BCF
{
    /// <summary>
    ///     C# + WinApi
    /// </summary>
    public class WinApi
    {
        /// <summary>
        /// The explicit offsets reproduce the 12-byte native SYSTEM_POWER_STATUS layout, so
        /// changing any offset or field type corrupts the data that is marshaled back.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct SystemPowerStatus
        {
            [FieldOffset(0)] public byte ACLineStatus;

            [FieldOffset(1)] public byte batteryFlag;

            [FieldOffset(2)] public byte batteryLifePercent;

            [FieldOffset(3)] public byte reserved1;

            [FieldOffset(4)] public int batteryLifeTime;

            [FieldOffset(8)] public int batteryFullLifeTime;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        internal static extern bool GetSystemPowerStatus(
            ref SystemPowerStatus systemPowerStatus);

        /// <summary>
        /// The DLL is resolved on the first call to any of these imports, and a missing DLL throws
        /// DllNotFoundException at that call.
        /// </summary>
        [DllImport("BatteryCare.dll", CharSet = CharSet.Unicode)]
        public static extern int OpenRegListen(IntPtr handle, string targetRegKey);

        [DllImport("BatteryCare.dll", CharSet = CharSet.Unicode)]
        public static extern int TestDllExist();

        [DllImport("BatteryCare.dll", CharSet = CharSet.Unicode)]
        public static extern bool IsHaveBattery();

        [DllImport("BatteryCare.dll")]
        public static extern int CloseRegListen();

        /// <summary>
        ///     Get current power supply line state
        /// </summary>
        /// <param name="isAConline">return value:
        ///     true means AC is online
        ///     false means offline
        /// </param>
        /// <returns>
        ///     false : to get AC state failed
        ///     true : to get state successfully
        /// </returns>
        public static bool GetACState(ref bool isAConline)
        {
            SystemPowerStatus power = new SystemPowerStatus();
            if (!GetSystemPowerStatus(ref power))
            {
                // On failure isAConline keeps whatever value the caller passed in.
                return false;
            }

            // ACLineStatus is 0 for offline, 1 for online and 255 for unknown. An unknown state is
            // therefore reported as offline.
            if (1 == power.ACLineStatus)
            {
                isAConline = true;
            }
            else
            {
                isAConline = false;
            }

            return true;
        }

        public static bool GetACLineState(ref bool isAConline)
        {
            SystemPowerStatus power = new SystemPowerStatus();
            if (!GetSystemPowerStatus(ref power))
            {
                return false;
            }

            byte batteryFlag = power.batteryFlag;
            // 8 is the Windows battery flag for "charging", so this reports charging rather than
            // plugged in.
            if ((batteryFlag & 8) == 8)
            {
                isAConline = true;
            }
            else
            {
                isAConline = false;
            }

            return true;
        }

        public static int GetBatteryVolume()
        {
            int nBatteryStatus = 0;
            SystemPowerStatus power = new SystemPowerStatus();

            if (!GetSystemPowerStatus(ref power))
            {
                // A failed call yields 0, which callers cannot tell apart from an empty battery.
                nBatteryStatus = 0;
            }
            else
            {
                nBatteryStatus = power.batteryLifePercent;
                // Windows reports 255 when the percentage is unknown. That value and anything else
                // over 100 become 0, while for example 87 is returned as 87.
                if (100 < nBatteryStatus)
                    nBatteryStatus = 0;
            }

            return nBatteryStatus;
        }
    }
}
