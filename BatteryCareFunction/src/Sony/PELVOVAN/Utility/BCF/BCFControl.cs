#region


#endregion

namespace Sony.PELVOVAN.Utility.BCF
{
    /// <summary>
    /// Control the BCF's setting
    /// </summary>
    public class BCFControl
    {
        private FormSetting m_FormSetting;
        private CSudLib m_SudLib = new CSudLib();

        public BCFControl(FormSetting formSetting)
        {
            m_FormSetting = formSetting;
        }

        /// <summary>
        ///     Check if new setting differs from the setting read from the EC
        /// </summary>
        /// <param name="setInfo">the new setting</param>
        /// <param name="ecInfo">the current EC setting</param>
        /// <returns>
        ///     true : the setting has changed
        ///     false: the setting is the same
        /// </returns>
        private bool CheckSetChange(int setInfo, int ecInfo)
        {
            if (setInfo == ecInfo)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when both low bits (enable and advance enable) are set, e.g. 0x43 is advanced
        /// but 0x41 is not.
        /// </summary>
        public bool IsSetBCFAdvance(int setInfo)
        {
            if (3 == (setInfo & 0x03))
                return true;

            return false;
        }

        /// <summary>
        ///     Parse the BCF volume value to the display percentage
        /// </summary>
        /// <param name="BCFValue">BCF volume value, only 0x00-0x03</param>
        /// <returns>Volume percentage</returns>
        private int ParseVolume(int BCFValue)
        {
            // Code 3 and any out-of-range value fall back to 100 percent, so an unknown mode never
            // limits charging.
            int EcVolume = 100;
            switch (BCFValue)
            {
                case 0x00:
                    EcVolume = 100;
                    break;
                case 0x02:
                    EcVolume = 50;
                    break;
                case 0x01:
                    EcVolume = 80;
                    break;
                default:
                    EcVolume = 100;
                    break;
            }

            return EcVolume;
        }

        /// <summary>
        ///     Return if need to stop the charge up
        ///     If BCF setting volume < charged battery volume
        ///     and the machine is in AC status
        ///     So we need to stop the charging
        /// </summary>
        /// <param name="setInfo">the new setting</param>
        /// <returns></returns>
        public bool IsStopChargeUp(int setInfo)
        {
            int batteryVolume = WinApi.GetBatteryVolume();
            int BCFVolume;
            bool isAConline = false;
            // The return value is ignored; if the power status call fails, isAConline stays false
            // and charging is never reported as needing to stop.
            WinApi.GetACState(ref isAConline);
            if (this.IsSetBCFAdvance(setInfo))
            {
                // Advanced mode keeps its level in bits 6-7, plain mode in bits 4-5; e.g. 0x93 >>
                // 6 gives 2, which is 50 percent.
                setInfo = setInfo >> 6;
                BCFVolume = ParseVolume(setInfo & 0x03);
            }
            else
            {
                setInfo = setInfo >> 4;
                BCFVolume = ParseVolume(setInfo & 0x03);
            }

            // Equal charge and limit does not stop charging: at 80 percent with an 80 limit this
            // returns false.
            if (batteryVolume > BCFVolume)
            {
                if (isAConline)
                    return true;
            }
            return false;
        }

        public bool SetBCFState(int setInfo)
        {
            // The EC is written only when the mode differs, avoiding a needless hardware write.
            int ecInfo = m_SudLib.GetBCFMode();

            bool setStatus = true;
            if (CheckSetChange(setInfo, ecInfo))
            {
                if (!m_SudLib.SetBCFMode(setInfo))
                {
                    setStatus = false;
                }
            }

            // The registry is written only after the EC write succeeds (or was skipped), so the
            // stored setting never gets ahead of the controller.
            if (setStatus && !DateManager.SetRegBCFInfo(setInfo))
            {
                setStatus = false;
            }

            return setStatus;
        }
    }

    /// <summary>
    /// Reader the setting of BCF function
    /// </summary>
    public class BCFReaderCommand
    {
        /// <summary>
        /// Values are the 2-bit codes stored in the command; ModeOther (3) has no percentage of its
        /// own.
        /// </summary>
        public enum BCFMode
        {
            Mode100 = 0,
            Mode080,
            Mode050,
            ModeOther
        }

        protected int m_nCommand; // command value

        public BCFReaderCommand()
        {
        }

        public int Command
        {
            get { return m_nCommand; }
            set { m_nCommand = value; }
        }

        public bool BCFAdvanceEnable
        {
            get { return (m_nCommand & 0x02) == 0x02; }
            set
            {
                if (value)
                    m_nCommand |= 0x02;
                else
                    m_nCommand &= 0xFD;
            }
        }

        public BCFMode ModeStatus
        {
            // Bits 4-5 hold the plain mode code; e.g. command 0x21 reads as Mode050.
            get { return (BCFMode) ((m_nCommand >> 4) & 0x03); }
            set
            {
                int tempModeStatus = (int) value;
                tempModeStatus = tempModeStatus << 4;
                // Clearing first keeps the old code from being ORed into the new one.
                m_nCommand &= ~0x30; // clear bits 4-5
                m_nCommand |= tempModeStatus;
            }
        }

        public BCFMode AdvanceModeStatus
        {
            get { return (BCFMode) ((m_nCommand >> 6) & 0x03); }
            set
            {
                // Values above 3 would spill into bits 8 and up, outside the mask the getter
                // reads.
                int tempModeStatus = (int) value;
                tempModeStatus = tempModeStatus << 6;
                m_nCommand &= ~0xC0; // clear bits 6-7
                m_nCommand |= tempModeStatus;
            }
        }

        public bool Enable
        {
            get { return (m_nCommand & 0x01) == 0x01; }
            set
            {
                // Clearing then setting leaves all other bits untouched.
                m_nCommand &= ~0x01;
                if (value)
                    m_nCommand |= 0x01;
            }
        }
    }
}
