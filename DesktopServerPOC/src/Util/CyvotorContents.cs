/*
 * A plain record of the values stored in the cyvotor file: encrypted credential and token strings,
 * the computer GUID, and the automatic sync flag and interval name.
 */
namespace DesktopServerPOC.Util
{
    public class CyvotorContents
    {
        public string AuthValues { get; set; }
        public string EncryptedKey { get; set; }
        public string EncryptedClientId { get; set; }
        public string EncryptedClientSecret { get; set; }
        public string EncryptedToken { get; set; }
        public string ComputerGuid { get; set; }
        public bool AutomaticallySync { get; set; }
        public string SyncInterval { get; set; }
    }
}
