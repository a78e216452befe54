using System;
using System.Collections.Generic;
using CompanionLib;
using System.Globalization;
using System.Timers;

using Timer = System.Timers.Timer;

namespace SentinelSystemControl.Infomation
{
    public class DateTimeMethods : ApiSubjectObject
    {
        private const ushort DATE_TIME_APP_ID = 7;

        CompanionClass m_Companion;
        DateTime lastCheck;
        int count = 0;
        int Interval = 2000;

        public DateTimeMethods(CompanionClass companion, string ownerName)
            : base(companion.Client, "DateTime", ownerName)
        {
            m_Companion = companion;


            TryToAddMethod("Get", new ApiObject.Method(this.Get));
            TryToAddMethod("GetUTC", new ApiObject.Method(this.GetUTC));

            NotifyDateTimeChanged();

            Microsoft.Win32.SystemEvents.TimeChanged += new EventHandler(DateTimeChanged);


            Timer HRTimer = new Timer(Interval);
            HRTimer.Elapsed += new ElapsedEventHandler(DateTimeCallback);
            HRTimer.Start();

            lastCheck = DateTime.Now;
        }

        private void DateTimeCallback(object sender, ElapsedEventArgs e)
        {
            DateTime now = DateTime.Now;
            lastCheck = lastCheck.AddMilliseconds(Interval);

            long diff = (now.ToFileTime() - lastCheck.ToFileTime());

            if((diff > 40000000) | (count == 5))
            {
                NotifyDateTimeChanged();
                count = 0;
            }
            else
            {
                count++;
            }
        }

        private void DateTimeChanged(object sender, EventArgs args)
        {
            NotifyDateTimeChanged();
        }

        private void Get(ref DataDictionary data)
        {
            if (data.ContainsKey(ApiSubjectObject.APP_ID_KEY))
            {
                data.Remove(ApiSubjectObject.APP_ID_KEY);
            }

            DateTimeObject dObj = new DateTimeObject();

            data.Add("DateTime", dObj);
        }

        private void GetUTC(ref DataDictionary data)
        {
            data.Remove(ApiSubjectObject.APP_ID_KEY);
            if (data.Count == 0)
            {

                //get the current time in Ticks
                long UTC = DateTime.UtcNow.Ticks;

                //calc the time zone
                DateTime currDateTime = DateTime.Now;
                DateTime currLocal = currDateTime.ToLocalTime();
                TimeSpan offset = currLocal - currLocal.ToUniversalTime();
                int HourDiff = offset.Hours;
                int MinDiff = Math.Abs(offset.Minutes);

                data.Add("UTC", UTC.ToString());
                data.Add("TimeZone", HourDiff.ToString("00", CultureInfo.InvariantCulture) + ":" + MinDiff.ToString("00", CultureInfo.InvariantCulture));
            
            }
        }

        private void NotifyDateTimeChanged()
        {
            lastCheck = DateTime.Now;
            DataDictionary data = new DataDictionary();
            Get(ref data);

            string command = "system.information.datetime.get " + Serialise.ToJson(data);

            Send(DATE_TIME_APP_ID, command);
        }
    }
}
