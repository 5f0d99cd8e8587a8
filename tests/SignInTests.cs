using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DesktopServerPOC.OAuth2;
using SyncGUI.Util;
using Xunit;
using static Tests.Fixtures;

namespace Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task SignInSavesTheTokenWhichAScheduledSyncThenUses()
        {
            string path = NewFile();
            var factory = new SessionFactory(SetUp(path));
            var portal = StartPortal();

            var manager = factory.SessionManager(OAuthUris.TestUris2());
            var signedIn = await StartSession(manager, true);
            manager.CloseSession();
            portal.Stop();

            Assert.True(signedIn.WasSuccessful);
            var values = Values(path);
            Assert.NotEqual("", values.EncryptedClientId);
            Assert.NotEqual("", values.EncryptedToken);
            // The plain token must not appear anywhere inside the stored string, which is stricter
            // than the two merely differing.
            Assert.DoesNotContain(signedIn.Value.Token, values.EncryptedToken);

            // With the portal gone, a scheduled sync still gets the saved token.
            manager = factory.SessionManager(OAuthUris.TestUris2());
            // Passing false rules out interactive sign-in, so with the portal stopped the token
            // can only come from the file.
            Assert.Equal(signedIn.Value.Token, (await StartSession(manager, false)).Value.Token);
            manager.CloseSession();

            // As a Sync Now after a refused token: reset, then start on the same manager.
            manager = factory.SessionManager(OAuthUris.TestUris2());
            manager.ResetToken();
            var withoutToken = await StartSession(manager, false);
            manager.CloseSession();
            Assert.Equal(ErrorType.ErrorCode.TokenRequired, withoutToken.Error.Code);
        }

        [Fact]
        public async Task RefusalWrongStateAndBusyPortFailTheSignIn()
        {
            var factory = new SessionFactory(SetUp(NewFile()));
            var portal = StartPortal();
            portal.Refuse = true;

            var manager = factory.SessionManager(OAuthUris.TestUris2());
            var refused = await StartSession(manager, true);
            manager.CloseSession();
            portal.Stop();
            Assert.Equal(ErrorType.ErrorCode.PermissionDenied, refused.Error.Code);

            // The client is saved now; with no portal the redirect can only come from elsewhere.
            manager = factory.SessionManager(OAuthUris.TestUris2());
            // The callback runs after the session has started listening and sends it a redirect
            // whose state does not match the one the session created.
            var wrongState = await StartSession(manager, true, () =>
                new HttpClient().GetAsync("http://localhost:8080/redirect/?state=b3RoZXI&code=Y29kZQ"));
            manager.CloseSession();
            Assert.Equal(ErrorType.ErrorCode.BadOAuth2StateResponse, wrongState.Error.Code);

            // Holding the redirect prefix with another listener keeps the session's own listener
            // from starting, which the session reports as BadPort.
            var other = new HttpListener();
            other.Prefixes.Add("http://localhost:8080/redirect/");
            other.Start();
            manager = factory.SessionManager(OAuthUris.TestUris2());
            var busyPort = await StartSession(manager, true);
            manager.CloseSession();
            other.Close();
            Assert.Equal(ErrorType.ErrorCode.BadPort, busyPort.Error.Code);

            // A portal whose token reply is a page and not JSON, as a proxy's error page is.
            var pagePortal = new HttpListener();
            pagePortal.Prefixes.Add("http://localhost:8091/");
            pagePortal.Start();
            _ = Task.Run(async () =>
            {
                while (pagePortal.IsListening)
                {
                    var ctx = await pagePortal.GetContextAsync();
                    string path = ctx.Request.Url.AbsolutePath;
                    // Authorize is answered with a redirect that carries the request's own state,
                    // so the state check passes and only the token reply can fail.
                    if (path.EndsWith("authorize"))
                        ctx.Response.Redirect("http://localhost:8080/redirect/?state=" + ctx.Request.QueryString["state"] + "&code=Y29kZQ");
                    // Register gets valid client JSON, while every other request, the token
                    // exchange included, gets an HTML page, which the session reports as
                    // ServerCrashed.
                    var body = Encoding.UTF8.GetBytes(path.EndsWith("register") ? "{\"client_id\":\"a\",\"client_secret\":\"b\"}" : "<html>Busy</html>");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            // A fresh file holds no saved client, so registration goes to this listener rather
            // than reusing the earlier one.
            manager = new SessionFactory(SetUp(NewFile())).SessionManager(new OAuthUris("http://localhost:8091/"));
            var pageReply = await StartSession(manager, true);
            manager.CloseSession();
            pagePortal.Close();
            Assert.Equal(ErrorType.ErrorCode.ServerCrashed, pageReply.Error.Code);
        }
    }
}
