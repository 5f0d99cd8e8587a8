namespace DesktopServerPOC.OAuth2
{
    /// <summary>
    /// The OAuth2 client registered with the portal; both values are kept encrypted in the file.
    /// </summary>
    public class Client
    {
        public Client(string id, string secret)
        {
            Id = id;
            Secret = secret;
        }

        public string Id { get; private set; }
        public string Secret { get; private set; }
    }
}
