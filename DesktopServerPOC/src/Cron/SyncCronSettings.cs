/*
 * Holds whether automatic sync is on and which interval name to use, defaulting to off and "Day".
 * The interval changes only through SetInterval, which accepts only names that SyncCron
 * recognises.
 */
namespace DesktopServerPOC.Cron
{

    public class SyncCronSettings
    {
        public static SyncCronSettings Defaults()
        {
            return new SyncCronSettings();
        }

        public SyncCronSettings()
        {
            RunAutomaticSync = false;
            SyncInterval = "Day";
        }

        public bool RunAutomaticSync { get; set; }
        public string SyncInterval { get; private set; }

        public bool SetInterval(string interval)
        {
            if (!SyncCron.IsValidInterval(interval)) return false;

            SyncInterval = interval;
            return true;
        }
    }
}
