/*
 * Loads the user-facing BCF strings from an embedded resource set into public static fields. Every
 * field stays null until LoadStringResource runs, so it has to be called before any field is read.
 * Each field is filled from the resource entry that has exactly the same name as the field.
 * Failures are reported only through the bool result and a console message.
 */
using System.Resources;

namespace Sony.PELVOVAN.Utility.BCF
{
    public class StringTable
    {
        // String for BCF
        public static string BCF_STR_DISTABLE;
        public static string BCF_STR_MODE;
        public static string BCF_STR_SUPER_MODE;
        public static string BCF_STR_ADVANCE_MODE;
        public static string BCF_STR_ICON_DISATLC;
        public static string BCF_STR_ICON_STOP;
        public static string BCF_STR_ICON_LINKING;
        public static string BCF_STR_TITLE;
        public static string BCF_STR_WRITE_EC_ERROR;
        public static string BCF_STR_WRITE_CONFIRM;
        public static string BCF_STR_STOP_CHARGE_UP_CONFIRM;
        public static string BCF_STR_BATTERY_READING;
        public static string BCF_STR_100;
        public static string BCF_STR_80;
        public static string BCF_STR_50;
        public static string BCF_STR_CANCLE_CONFIRM;
        public static string BCF_STR_DLL_UNFOUND;
        public static string BCF_STR_BATTERY_NO_FOUND;
        public static string BCF_STR_NEXT_CONFIRM;
        public static string BCF_STR_XML;


        /// <summary>
        /// Returns true once all twenty lookups have run, even if some of them gave null. It
        /// returns false if the resource manager throws partway through.
        /// </summary>
        public static bool LoadStringResource()
        {
            try
            {
                // The base name must match the manifest name of the embedded .resources file in
                // this assembly, or the first GetString call throws. Lookups use the current UI
                // culture and fall back to the neutral resources.
                ResourceManager rm = new ResourceManager(
                    "Sony.PELVOVAN.Utility.BCF.StringTable",
                    System.Reflection.Assembly.GetExecutingAssembly());

                // The key string and the field name have to stay identical. A key missing from the
                // resources sets its field to null without throwing.
                BCF_STR_DISTABLE = rm.GetString("BCF_STR_DISTABLE");
                BCF_STR_MODE = rm.GetString("BCF_STR_MODE");
                BCF_STR_SUPER_MODE = rm.GetString("BCF_STR_SUPER_MODE");
                BCF_STR_ADVANCE_MODE = rm.GetString("BCF_STR_ADVANCE_MODE");
                BCF_STR_ICON_DISATLC = rm.GetString("BCF_STR_ICON_DISATLC");
                BCF_STR_ICON_STOP = rm.GetString("BCF_STR_ICON_STOP");
                BCF_STR_ICON_LINKING = rm.GetString("BCF_STR_ICON_LINKING");
                BCF_STR_TITLE = rm.GetString("BCF_STR_TITLE");
                BCF_STR_WRITE_EC_ERROR = rm.GetString("BCF_STR_WRITE_EC_ERROR");
                BCF_STR_WRITE_CONFIRM = rm.GetString("BCF_STR_WRITE_CONFIRM");
                BCF_STR_STOP_CHARGE_UP_CONFIRM = rm.GetString("BCF_STR_STOP_CHARGE_UP_CONFIRM");
                BCF_STR_BATTERY_READING = rm.GetString("BCF_STR_BATTERY_READING");
                BCF_STR_100 = rm.GetString("BCF_STR_100");
                BCF_STR_80 = rm.GetString("BCF_STR_80");
                BCF_STR_50 = rm.GetString("BCF_STR_50");
                BCF_STR_CANCLE_CONFIRM = rm.GetString("BCF_STR_CANCLE_CONFIRM");
                BCF_STR_DLL_UNFOUND = rm.GetString("BCF_STR_DLL_UNFOUND");
                BCF_STR_BATTERY_NO_FOUND = rm.GetString("BCF_STR_BATTERY_NO_FOUND");
                BCF_STR_NEXT_CONFIRM = rm.GetString("BCF_STR_NEXT_CONFIRM");
                BCF_STR_XML = rm.GetString("BCF_STR_XML");
            }
            catch (System.Exception e)
            {
                // Fields assigned before the exception keep their values, and later fields stay
                // unchanged.
                System.Console.WriteLine("StringTable Error :" + e.Message);
                return false;
            }

            return true;
        }
    }
}
