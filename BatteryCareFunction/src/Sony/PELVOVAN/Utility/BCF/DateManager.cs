/*
 * Gives static access to the battery care setting. Reads go through a new XmlData, which reloads
 * the config file on every call. Writes go both to that file and to a string value under
 * HKEY_LOCAL_MACHINE. GetFilePath builds the path that XmlData loads from and saves to.
 */
namespace Sony.PELVOVAN.Utility.BCF
{
	using System;
    using Microsoft.Win32;

    /// <summary>
    /// データの管理を行うクラスです。
    /// </summary> 
    public class DateManager
    {
        public const string             BCF_REG_PATH           = @"SOFTWARE\Sony Corporation\Battery Care Function";
        public const string             BCF_REG_VALUE_SET      = "SetData";


        public DateManager()
        {
        }

        /// <summary>
        /// BCF設定のデフォルトデータを取得します。
        /// </summary>
        /// <returns>BCF設定のデフォルトデータ</returns>
        public static int GetRegBCFDefaultInfo()
        {
            int BCFDefaultInfo = 0;
            XmlData xd = new XmlData();
            BCFDefaultInfo = xd.BCFDefault;

            return BCFDefaultInfo;
        }

        /// <summary>
        /// BCF設定の設定データを更新します。
        /// </summary>
        /// <param name="BCFInfo">BCF設定の設定データ</param>
        /// <returns>レジストリの更新に成功した場合、true; それ以外、false。</returns>
        public static bool SetRegBCFInfo(int BCFInfo)
        {
            // Setting BCFModeData saves the config file at once, before the registry write and
            // whatever its outcome, so a false return can still leave the file updated.
            XmlData xd = new XmlData();
            xd.BCFModeData = BCFInfo;
            // The value is stored as a decimal string, for example 5 becomes "5".
            string value = string.Format("{0}", BCFInfo);
            RegistryKey key;
            try
            {
                // The key is opened writable. A missing key gives null and is created below, while
                // an exception here returns false.
                key = Registry.LocalMachine.OpenSubKey(BCF_REG_PATH, true);
            }
            catch
            {
                return false;
            }
            if (key == null)
            {
                try
                {
                    key = Registry.LocalMachine.CreateSubKey(BCF_REG_PATH);
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                key.SetValue(BCF_REG_VALUE_SET, value);
            }
            catch
            {
                key.Close();
                return false;
            }
            key.Close();
            return true;
        }

        /// <summary>
        /// BCF設定の設定データを取得します。
        /// </summary>
        /// <returns>BCF設定の設定データ</returns>
        public static int GetRegBCFInfo()
        {
            int BCFSetInfo = 0;
            XmlData xd = new XmlData();
            BCFSetInfo = xd.BCFModeData;

            return BCFSetInfo;
        }

        public static bool GetFilePath(out string strFilePath)
        {
            string strCompanyName = System.Windows.Forms.Application.CompanyName;
            string strProductName = System.Windows.Forms.Application.ProductName;
            string strCommonAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            // With product name P, the path ends in CompanyName\P\P.config under the all-users
            // application data folder. Nothing here can fail, so the result is always true.
            strFilePath = strCommonAppDataPath + "\\" + strCompanyName + "\\" + strProductName + "\\" + strProductName + ".config";
            return true;
        }
    }
}
