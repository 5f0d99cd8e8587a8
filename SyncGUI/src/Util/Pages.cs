/*
 * Describes a navigation target as a page type plus a string-keyed bag of arguments. MainPage
 * places the file service in that bag for the main view to read, while Login returns a Login page
 * with an empty bag.
 */
using Caliburn.Micro;
using DesktopServerPOC;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Cron;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using System.Collections.Generic;
using SyncGUI.View;

namespace SyncGUI.Util
{
    public enum PageType { Login, Main };
    public class Pages
    {
        public PageType PageType { get; set; }
        /// <summary>
        /// The setter is private, yet MainPage's initializer still works because it adds to the
        /// dictionary the constructor created instead of replacing it.
        /// </summary>
        public Dictionary<string, object> Args { get; private set; }

        public Pages()
        {
            Args = new Dictionary<string, object>();
        }

        /// <summary>
        /// The main page receives the file service under the key that ShellViewModel reads it by.
        /// </summary>
        public static Pages MainPage(ICyvotorFileService cyvotorFileService)
        {
            return new Pages() { PageType = PageType.Main, Args = { { ShellViewModel.ARG_CYVOTOR_FILE_SERVICE, cyvotorFileService } } };
        }
        public static Pages Login()
        {
            return new Pages() { PageType = PageType.Login, };
        }
    }
}
