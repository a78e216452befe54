using System;
using System.Threading;

namespace SentinelSystemControl.File
{
    class ThreadSync
    {
        #region Members
        private static volatile ThreadSync instance;
        private static object syncRoot = new Object();

        private AutoResetEvent m_threadWait = new AutoResetEvent(true);
        #endregion //Members

        #region Constructors
        private ThreadSync()
        {

        }
        #endregion //Constructors
        #region Properties
        public static ThreadSync Instance
        {
            get
            {

                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new ThreadSync();
                    }
                }

                return instance;
            }
        }

        public AutoResetEvent ThreadWait
        {
            get { return m_threadWait; }
        }

        #endregion //Properties
    }

}
