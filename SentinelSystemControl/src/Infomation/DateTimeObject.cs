using System;
using CompanionLib;
using System.Threading;

namespace SentinelSystemControl.Infomation
{
    public class DateTimeObject
    {

        public DateTimeObject ()
        {
            System.Threading.Thread.CurrentThread.CurrentCulture.ClearCachedData();
            new Thread(Thread_GetDateTime).Start();
            DateTime now = DateTime.Now;
            CurrentDateTime = now.Year.ToString() + '.' + now.Month.ToString() + '.' + now.Day.ToString() + '-' + now.Hour.ToString() + ':' + now.Minute.ToString() + ':' + now.Second.ToString();  
        }

        public String CurrentDateTime
        {
            get;
            private set;
        }

        void Thread_GetDateTime()
        {
        }
        

    }
}
