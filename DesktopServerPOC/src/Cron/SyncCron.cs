/*
 * Runs one caller-supplied action over and over on a timer whose period comes from a named
 * interval. GetCron hands out a single shared instance that holds the action and the timer.
 * SetAutomaticSync replaces any earlier schedule, and ComputeInterval maps the name to
 * milliseconds. DisableSync clears both the action and the timer, so later ticks do nothing.
 * IsValidInterval lets settings code check a name without touching the timer.
 */
using System;
using System.Reactive.Linq;

namespace DesktopServerPOC.Cron
{
    public class SyncCron
    {
        /// <summary>
        /// Timer intervals are in milliseconds, so 60000 is one minute. WEEK works out to 7 × 24 ×
        /// 3,600,000 = 604,800,000, which is still below int's maximum of about 2.1 billion.
        /// </summary>
        const int MIN = 60000;
        const int HOUR = MIN * 60;
        const int HALF_DAY = HOUR * 12;
        const int DAY = HALF_DAY * 2;
        const int WEEK = DAY * 7;

        static SyncCron _cron;

        System.Action _runThis;
        System.Timers.Timer _timer;


        SyncCron()
        {
        }

        public static SyncCron GetCron()
        {
            if(_cron == null)
            {
                _cron = new SyncCron();
            }

            return _cron;
        }

        public bool SetAutomaticSync(string intervalStr, System.Action runThis)
        {
            // The old timer is stopped first so two schedules never fire at once. As a result, an
            // unknown name leaves sync disabled rather than on its previous interval.
            DisableSync();
            
            int? interval = ComputeInterval(intervalStr);
            if (interval == null)
            {
                return false;
            }

            _runThis = runThis;

            // The timer keeps its default AutoReset of true, so runThis fires on a thread pool
            // thread every interval until DisableSync is called.
            _timer = new System.Timers.Timer();
            _timer.Interval = (double)interval;
            _timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimerElapsed);
            _timer.Enabled = true;            
            _timer.Start();

            return true;
        }

        int? ComputeInterval(string intervalStr)
        {
            if (string.IsNullOrEmpty(intervalStr))
            {
                return null;
            }

            // Only the input is lowered and every case label is already lowercase, so "Day" and
            // "DAY" both map to DAY.
            switch(intervalStr.ToLower())
            {
                case "debug (20 secs)":
                    return 20000;

                case "debug (5 mins)":
                    return 5 * MIN;

                case "hour":
                    return HOUR;

                case "half day":
                    return HALF_DAY;

                case "day":
                    return DAY;

                case "week":
                    return WEEK;
            }

            return null;
        }

        public static bool IsValidInterval(string interval)
        {
            // The same set that ComputeInterval accepts. A null interval throws here.
            string [] options = new string[] {"debug (20 secs)", "debug (5 mins)", "hour", "half day", "day", "week"};            
            return Array.IndexOf(options, interval.ToLower()) != -1;
        }    

        public void DisableSync()
        {
            _runThis = null;

            if(_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }

        private void OnTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            // After DisableSync the action is null, so a tick that is already under way does
            // nothing.
            _runThis?.Invoke();
        }
    }
}
