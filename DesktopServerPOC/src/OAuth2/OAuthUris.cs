namespace DesktopServerPOC.OAuth2
{
    /// <summary>
    /// The portal's addresses, and the port of the local listener that receives the sign-in
    /// redirect.
    /// </summary>
    public class OAuthUris
    {
        public OAuthUris(string portalUri)
        {
            RegistraterClientUri = portalUri + "oauth/register";
            CodeUri = portalUri + "oauth/authorize";
            TokenUri = portalUri + "oauth/token";
            CloudChangesUri = portalUri + "api/changes";
            UploadUri = portalUri + "api/upload";
            StatusUri = portalUri + "api/status";
            ServerPort = 8080;
        }

        /// <summary>
        /// The portal stand-in on this machine (stubs/Portal).
        /// </summary>
        public static OAuthUris TestUris2()
        {
            return new OAuthUris("http://localhost:8090/");
        }

        public int ServerPort { get; set; }
        public string RegistraterClientUri { get; private set; }
        public string CodeUri { get; private set; }
        public string TokenUri { get; private set; }
        public string CloudChangesUri { get; private set; }
        public string UploadUri { get; private set; }
        public string StatusUri { get; private set; }
    }
}
