/*
 * Each property access opens the current user's key, creating it if absent, then reads or writes
 * one named string value and closes the key. Nothing is cached between calls.
 */
using System;
using Microsoft.Win32;

namespace DesktopServerPOC
{
    /// <summary>
    /// The program's settings in the current user's registry: the chosen .cyvotor file and this
    /// computer's GUID.
    /// </summary>
    public class RegistrySettings
    {
        const string KEY = @"Software\DesktopServerPOC";

        public string CyvotorFile
        {
            get { return Read("CyvotorFile"); }
            set { Write("CyvotorFile", value); }
        }

        public void ClearCyvotorFile()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                // Passing false means no exception is thrown when the value is already absent.
                key.DeleteValue("CyvotorFile", false);
            }
        }

        public string ComputerGuid
        {
            get { return Read("ComputerGuid"); }
        }

        public void ResetComputerGuid()
        {
            Write("ComputerGuid", Guid.NewGuid().ToString());
        }

        /// <summary>
        /// A missing value, or one stored as a non-string type, reads as null, so ComputerGuid
        /// stays null until ResetComputerGuid runs.
        /// </summary>
        string Read(string name)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                return key.GetValue(name) as string;
            }
        }

        void Write(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KEY))
            {
                key.SetValue(name, value);
            }
        }
    }
}
