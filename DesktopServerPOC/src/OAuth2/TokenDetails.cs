namespace DesktopServerPOC.OAuth2
{
    /// <summary>
    /// The portal's access token, sent in the Authorization header of later requests.
    /// </summary>
    public class TokenDetails
    {
        public string Token { get; private set; }

        public static TokenDetails Create(string token)
        {
            return new TokenDetails { Token = token };
        }
    }
}
