/*
 * Wraps the BCFCmd export of BatteryCare.dll, whose dwType code picks the action and whose by-ref
 * integer carries data in or out. IsSustainMachine matches the machine ID against a fixed list of
 * models, GetBCFMode reads the current setting and SetBCFMode passes a new one in. Each method
 * catches exceptions from the native call, so a missing DLL or entry point gives false or 0 rather
 * than an error.
 */
namespace Sony.PELVOVAN.Utility.BCF
{
    using System;
    using System.Runtime.InteropServices;
    using System.IO;

    public class CSudLib
    {
        // dwType : リモートアプリケーションへのエクスポートでの一意な文字列
        // このアプリケーションでは、使用しません。
        public const int SUD_GET_BCF_MODE		= 0x000000aa;
        public const int SUD_SET_BCF_MODE		= 0x000000ab;

        // dwType : 以下の値を設定し、BCFCmdを呼出して下さい。
        public const int BCF_GET				= 0x00000000;
        public const int BCF_SET				= 0x00000001;
        public const int GET_MACHINE_ID			= 0x00000002;

        // 機種
        public const int IRX3700				= 0x4B;
        public const int IRX3960				= 0x52;
        public const int IRX3970				= 0x53;
        public const int IRX3980				= 0x54;
        public const int IRX4150				= 0x58;

        #region DllImport
        /// <summary>
        /// For BCF_SET, dwRtn carries the input; for BCF_GET and GET_MACHINE_ID, it receives the
        /// result.
        /// </summary>
        [DllImport("BatteryCare.dll", EntryPoint = "BCFCmd")]
		public static extern int BCFCmd(int dwType,ref int dwRtn);
        #endregion

        public CSudLib()
        {
        }
		
        //==========================================
         /*
         * Description: BCF対応機種かどうかを確認します。
         *
         * Parameters:
         * Returns: OK:サス用,NG:サス24内蔵一般機
         *
         */
        public static bool IsSustainMachine()
		{
			int dwRtn = 0;
            bool bRtn = false;

            try
            {
				BCFCmd( GET_MACHINE_ID, ref dwRtn );

				// Any other ID gives false, including the 0 left when BCFCmd writes nothing.
				if(	IRX3700 == dwRtn ||
					IRX3960 == dwRtn ||
					IRX3970 == dwRtn ||
					IRX3980 == dwRtn ||
					IRX4150 == dwRtn )
				{
					bRtn = true;
				}
            }
            catch
            {
				bRtn = false;
            }

			return bRtn;
		}
        //==========================================
        //==========================================
        public int GetBCFMode()
        {
            int dwRtn = 0;
            try
            {
                // ECから設定値を取得する
                BCFCmd(BCF_GET, ref dwRtn);
            }
            catch
            {
                Console.WriteLine("Read EC error !");
            }

            // ==========
            // 連続充電にする機能の確認
            // ドライブＣ直下にBCFTESTK.txtがある場合は、連続充電にする機能を確認できるようにする。
            if ( File.Exists(@"c:\bcftestk.txt") )
            {
                // This only sets bits, so a read of 0x01 becomes 0xC1, and a failed read returns
                // 0xC0 instead of 0.
                dwRtn |= 0xC0;
            }
            // ==========

            return dwRtn;
        }

        public bool SetBCFMode(int setBCFInfo)
        {
            int dwRtn = setBCFInfo;
            bool bRtn = false;
            try
            {
				BCFCmd( BCF_SET, ref dwRtn );
                // True only means that BCFCmd returned without throwing; its return code and any
                // value written back to dwRtn are not checked.
                bRtn = true;
            }
            catch
            {
                bRtn = false;
            }
            return bRtn;
        }
    }
}
