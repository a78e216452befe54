using System;
using System.Drawing;

namespace SentinelSystemControl.Video
{
    /// <summary>
    /// Carries one webcam frame image and its sequence number.
    /// </summary>
    public class WebcamEventArgs : EventArgs
    {
        private Image m_Image;
        public Image WebCamImage
        {
            set { m_Image = value; }
            get { return m_Image; }
        }


        private ulong m_FrameNumber;
        public ulong FrameNumber
        {
            set { m_FrameNumber = value; }
            get { return m_FrameNumber; }
        }
    }
}
