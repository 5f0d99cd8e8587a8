/*
 * Obtains an OAuth access token for the desktop app through an authorization code flow with a
 * proof key, and reports the outcome to an observer. SessionManager first looks for a saved token,
 * then for saved client credentials, registering a new client if none exist. Only then does it
 * start a local WebServer and open the browser at the code URI. The auth server redirects the
 * browser back to localhost, where HandleAuthServerRedirect checks the state, trades the code plus
 * the verifier for a token, saves the token and notifies the observer. Close stops the listener.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Util;
using Microsoft.IdentityModel.Tokens;

using System.Collections.Generic;

using System.Web.Script.Serialization;

using System.IO;
using System.Threading;
using System.Net.Mime;

namespace DesktopServerPOC.OAuth2
{
    public class SessionManager
    {
        /// <summary>
        /// These are the query and form parameter names shared with the auth server.
        /// PARAM_REDIRECT_PORT travels in both the browser URL and the token request.
        /// </summary>
        const string PARAM_REDIRECT_PORT = "redirect_num";
        const string PARAM_STATE = "state";
        const string PARAM_CODE = "code";
        const string PARAM_CLIENT_ID = "client_id";
        const string PARAM_CLIENT_SECRET = "client_secret";
        const string PARAM_CODE_CHALLENGE = "code_challenge";
        const string PARAM_CODE_VERIFIER = "code_verifier";
        const string PARAM_TOKEN = "token";
        const string PARAM_ERROR = "error";

        OAuthUris _uris;
        ICyvotorFileSession _credentialPersistence;
        WebServer _webServer;
        Client _client;
        string _redirectPort;
        /// <summary>
        /// Receives the outcome. NotifyUser and WebServer both send one value to it and then call
        /// OnCompleted.
        /// </summary>
        IObserver<Either<ErrorType, TokenDetails>> _clientSubject;
               
        /// <summary>
        /// Both are fresh GUID strings set by each RequestCodeFromServer call, before the listener
        /// starts. The redirect handler and the token request read them later.
        /// </summary>
        string _codeVerifier;
        string _sessionState;

        public enum SessionStartResultEnum
        {
            AlreadyRequestingToken,
            TokenFound,
            FailedToAquireClient,
            RedirectingToBrower,
            TokenRequired,
            FailedToStartServer
        }



        /// <summary>
        /// Each call creates a new HttpClient, so the Authorization header set in
        /// GetAuthTokenFromCode affects only that one request.
        /// </summary>
        internal static HttpClient GetHttpClient()
        {
            return new HttpClient();
        }
        
        public SessionManager(OAuthUris uris, ICyvotorFileSession credentialPeristence, IObserver<Either<ErrorType, TokenDetails>> clientSubject)
        {
            _uris = uris;
            _credentialPersistence = credentialPeristence;
            _clientSubject = clientSubject;
            // _redirectPort is set here and set again from the same ServerPort in
            // RequestCodeFromServer.
            _redirectPort = _uris.ServerPort.ToString();
        }

        public void Close()
        {
            if (_webServer != null)
            {
                _webServer.Stop();
                _webServer = null;
            }
        }

         
        /// <summary>
        /// Returns true only when the browser flow was started; the outcome then arrives later
        /// through the observer. It still returns true if the server failed to start, because the
        /// observer has already received BadPort. Every false return notifies the observer before
        /// returning.
        /// </summary>
        public async Task<bool> StartSessionAsync(bool runAuthentication)
        {
            var token = await _credentialPersistence.GetToken();
            
            if (token != null)
            {
                // A saved token ends the session at once with success, without contacting any
                // server.
                NotifyUser(Success(TokenDetails.Create(token)));
                return false;
            }

            // _client is cached, so a later call on the same manager skips loading or registering
            // credentials.
            if (_client == null)
            {
                Either<string, Client> clientResult = await GetOAuthClient();
                if (clientResult.HasFailed)
                {
                    NotifyUser(Failed(ErrorType.ErrorCode.FailedToAquireClient, "Failed to aquire client"));
                    return false;
                }

                _client = clientResult.Value;
            }
            
            // With runAuthentication false, the caller only learns that a token is needed; no
            // server is started and no browser is opened.
            if (runAuthentication)
            {
                RequestCodeFromServer();
                return true;
            }
            else
            {
                NotifyUser(Failed(ErrorType.ErrorCode.TokenRequired, "Authentication is required, but runAuthentication has been set to false"));
                return false;
            }
        }

        void RequestCodeFromServer()
        {
            _redirectPort = _uris.ServerPort.ToString();

            Console.WriteLine("port is " + _redirectPort);

            // A new verifier and state are created for each attempt. Only the SHA-512 challenge of
            // the verifier goes to the browser; the verifier itself is sent later with the code.
            _codeVerifier = Guid.NewGuid().ToString();
            _sessionState = Guid.NewGuid().ToString();

            

            try
            {
                // The listener must be running before the browser opens, or the redirect would
                // find nothing listening. A port already in use surfaces as PortException and ends
                // the attempt with BadPort.
                _webServer = new WebServer(_uris.ServerPort, HandleAuthServerRedirect);
            }
            catch (PortException)
            {
                NotifyUser(Failed(ErrorType.ErrorCode.BadPort, "Could not start the server, the port may already be in use (you can change it in 'Automatic Sync' section)"));
                return;
            }

            // Run returns at once. Requests are then served on thread pool threads, and server
            // failures go to the same observer.
            _webServer.Run(_clientSubject);
                         

            // The state sent is the base64url form of the GUID. HandleAuthServerRedirect
            // recomputes that form and compares it with the value that comes back.
            string b64State = Base64UrlEncoder.Encode(_sessionState);
            string encodedChallenge = Base64UrlEncoder.Encode(CreateChallenge(_codeVerifier));

            // Process.Start with a URL hands it to the shell, which opens the default browser. The
            // state and challenge are already base64url, the port is digits, and the client id
            // comes from the client.
            Process.Start(_uris.CodeUri + "?"
                    + PARAM_STATE + "=" + b64State
                    + "&" + PARAM_REDIRECT_PORT + "=" + _redirectPort
                    + "&" + PARAM_CLIENT_ID + "=" + _client.Id
                    + "&" + PARAM_CODE_CHALLENGE + "=" + encodedChallenge
                    + "&" + "oauth=1");
        }

        /// <summary>
        /// Hashes the UTF-8 verifier with SHA-512 and writes the result as uppercase hex without
        /// separators. For example, BitConverter gives "0A-FF" for the bytes 0x0A, 0xFF, and
        /// Replace turns that into "0AFF". The 64-byte hash therefore becomes 128 characters before
        /// RequestCodeFromServer base64url-encodes it.
        /// </summary>
        static string CreateChallenge(string codeVerifier)
        {
            var bytes = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
            return  BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Runs on a listener worker thread for each request to /redirect/. The checks go in order:
        /// missing state, then neither code nor error, then error without code, then a state
        /// mismatch. Each failure notifies the observer and answers the browser with a short HTML
        /// page.
        /// </summary>
        WebResult HandleAuthServerRedirect(HttpListenerRequest request)
        {
            string state = request.QueryString[PARAM_STATE];
            string code = request.QueryString[PARAM_CODE];
            string error = request.QueryString[PARAM_ERROR];

            // Any request to /redirect/ without a state, including a stray one, reports a failure
            // to the observer.
            if (state == null)
            {
                NotifyUser(Failed(ErrorType.ErrorCode.BadOAuth2CodeResponse, "Bad response from auth server"));
                
                return ResponseTemplate("<h2>Response from server was poorly formed</h2>");
            }

            if (code == null && error == null)
            {
                NotifyUser(Failed(ErrorType.ErrorCode.BadOAuth2CodeResponse, "Bad response from auth server"));
                
                return ResponseTemplate("<h2>Response from server was poorly formed</h2>");
            }
            else if (code == null)
            {
                // An error with no code is treated as the user refusing access, whatever the error
                // value says.
                NotifyUser(Failed(ErrorType.ErrorCode.PermissionDenied, "Permission was denied"));

                return ResponseTemplate("<h2>Permission was denied</h2>");
            }

            
            String b64State = Base64UrlEncoder.Encode(_sessionState);

            // A state different from the one this manager sent means the redirect does not belong
            // to this attempt, so no token is requested.
            if (!state.Equals(b64State))
            {
                NotifyUser(Failed(ErrorType.ErrorCode.BadOAuth2StateResponse, "State from server did not match expected state"));
                
                return ResponseTemplate("<h2>Response from server was poorly formed</h2>");
            }

            // .Result blocks this worker thread until the exchange and the save finish, so the
            // page written back reflects the final outcome.
            var result = GetAndWriteToken(code).Result;
            NotifyUser(result);
            if (result.WasSuccessful)
            {
                return ResponseTemplate("<h2>You have been successfully authorized, now syncing.</h2>"
                    +"<h2>Please check back with your desktop application.</h2>"
                    +"<h2>(You may close this window at any time)</h2>");
            }
            else
            {
                return ResponseTemplate("<h2>Please check back with your desktop application</h2>");
            }
        }

        /// <summary>
        /// Every page written back goes through this wrapper with the default shouldTerminate of
        /// false. The listener therefore keeps running after the redirect until Close stops it.
        /// </summary>
        WebResult ResponseTemplate(string message)
        {
            return new WebResult(@"<html><body><head><img src=""https://portal.example/Content/Images/logo.png""><link href=""https://fonts.googleapis.com/css?family=Roboto"" rel=""stylesheet""><style>"

                +"\thtml {" + "\t\tfont-family: 'Roboto', sans-serif;" + "\t\ttext-align: center;" + "\t\tmargin-top: 10%;" + "\t}"

                +@"</style></head>" + message + "</body></html>");
        }

        async Task<Either<ErrorType, TokenDetails>> GetAndWriteToken(string codeRaw)
        {
            // The code arrives base64url-encoded. It is decoded here, and GetAuthTokenFromCode
            // encodes it again before posting.
            string code = Base64UrlEncoder.Decode(codeRaw);
            
            var tokenResult = await GetAuthTokenFromCode(code);

            if (!tokenResult.WasSuccessful)
            {
                // A timeout becomes RequestTimeout; bad status codes and request errors both
                // become TokenResponseError.
                switch (tokenResult.ErrorReason)
                {
                    case RequestResultFailureEnum.TimedOut:
                        return Failed(ErrorType.ErrorCode.RequestTimeout, "Token request timed out");

                    case RequestResultFailureEnum.BadStatusCode:
                        return Failed(ErrorType.ErrorCode.TokenResponseError, "Bad status code " + tokenResult.StatusCode);

                    case RequestResultFailureEnum.RequestError:
                        return Failed(ErrorType.ErrorCode.TokenResponseError, tokenResult.ErrorMessage); 
                }
            }

            string token = tokenResult.Value;

            // A 200 response without a token key reaches this point as a successful result holding
            // null.
            if (token == null) return Failed(ErrorType.ErrorCode.TokenResponseError, "No token in response");

            // The token is saved before success is reported, so a later StartSessionAsync finds it
            // and skips the browser.
            await _credentialPersistence.SaveToken(token);
            return Success(TokenDetails.Create(token));
        }

        async Task<HttpRequestResult<string>> GetAuthTokenFromCode(string code)
        {
            try
            {
                string codeEncoded = Base64UrlEncoder.Encode(code);

                // The form body carries the verifier, the same port sent in the browser URL, and
                // the re-encoded code. The client id and secret go in a Basic header as
                // "id:secret", encoded with Base64UrlEncoder.
                var values = new Dictionary<string, string>
                {
                    { PARAM_CODE_VERIFIER, _codeVerifier },
                    { PARAM_REDIRECT_PORT, _redirectPort },
                    { PARAM_CODE, codeEncoded }
                };

                string credentials = _client.Id + ":" + _client.Secret;
                string credentialsEncoded = Base64UrlEncoder.Encode(credentials);

                var content = new FormUrlEncodedContent(values);

                var httpClient = GetHttpClient();
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentialsEncoded);

                var response = await httpClient.PostAsync(_uris.TokenUri, content);

                // Any status other than 200 fails with BadStatusCode, and the body is not read.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    System.Console.WriteLine("Some went wrong");
                    return HttpRequestResult<string>.Error("", RequestResultFailureEnum.BadStatusCode, "Bad status code");
                }

                string responseString = await response.Content.ReadAsStringAsync();

                var serializer = new JavaScriptSerializer();
                // The response must be a flat JSON object of string values, and only its token
                // entry is used.
                var responseJson = serializer.Deserialize<Dictionary<string, string>>(responseString);

                if (!responseJson.ContainsKey(PARAM_TOKEN))
                {
                    System.Console.WriteLine("No token returned with response");
                    return new HttpRequestResult<string>((int)response.StatusCode, null);
                }

                string token = responseJson[PARAM_TOKEN];

                return new HttpRequestResult<string>((int)response.StatusCode, token);
            }
            catch(WebException e)
            {
                // A WebException timeout becomes TimedOut; any other WebException status becomes
                // RequestError carrying the exception's message.
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    return HttpRequestResult<string>.Error("", RequestResultFailureEnum.TimedOut, "Request timed out");
                }
                else
                {
                    return HttpRequestResult<string>.Error("", RequestResultFailureEnum.RequestError, e.Message);
                }
            }
            catch (HttpRequestException e)
            {
                return HttpRequestResult<string>.Error("", RequestResultFailureEnum.RequestError, e.Message);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout this way, not as a WebException.
                return HttpRequestResult<string>.Error("", RequestResultFailureEnum.TimedOut, "Request timed out");
            }
        }
               
        /// <summary>
        /// Saved credentials take priority. A new client is registered only when none are stored,
        /// and it is persisted only if registration succeeded. A failed registration is therefore
        /// tried again on the next call.
        /// </summary>
        async Task<Either<string, Client>> GetOAuthClient()
        {
            var saved = await _credentialPersistence.GetCredentials();

            Either<string, Client> client = Either<string, Client>.Failed("Client not set");
            
            if (saved == null)
            {           
                client = await AquireCredentialsFromAuthority();
                if (client.WasSuccessful)
                {
                    await _credentialPersistence.SaveCredientials(client.Value);
                }
            }
            else
            {
                client = Either<string, Client>.Ok(saved);
            }

            return client;
        }

        /// <summary>
        /// Posts an empty JSON object to register. A request that cannot be sent, a non-200
        /// response or a response missing either key fails.
        /// </summary>
        async Task<Either<string, Client>> AquireCredentialsFromAuthority()
        {
            var httpClient = GetHttpClient();

            var serializer = new JavaScriptSerializer();

            // Serialising an empty dictionary gives "{}", which is the whole request body.
            string values = serializer.Serialize(new Dictionary<string, string>());
            var content = new StringContent(values);

            HttpResponseMessage response;
            try
            {
                // Send failures and HttpClient timeouts both end as a failed result rather than an
                // exception.
                response = await httpClient.PostAsync(_uris.RegistraterClientUri, content);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                return Either<string, Client>.Failed("Failed to register client");
            }

            if(response.StatusCode != HttpStatusCode.OK)
            {
                System.Console.WriteLine("Some went wrong");
                return Either<string, Client>.Failed("Failed to register client");
            }

            string responseString = await response.Content.ReadAsStringAsync();

            var credentialsJson = serializer.Deserialize<Dictionary<string, string>>(responseString);
            if (!credentialsJson.ContainsKey(PARAM_CLIENT_ID) || !credentialsJson.ContainsKey(PARAM_CLIENT_SECRET))
            {
                return Either<string, Client>.Failed("Failed to register client");
            }
            string clientId = credentialsJson[PARAM_CLIENT_ID];
            string clientSecret = credentialsJson[PARAM_CLIENT_SECRET];

            return Either<string, Client>.Ok(new Client(clientId, clientSecret));
        }      
        
        /// <summary>
        /// Delivers the result and completes the observer on a new thread. Observer code therefore
        /// never runs on the caller's thread, such as the listener worker that is still writing the
        /// page.
        /// </summary>
        void NotifyUser(Either<ErrorType, TokenDetails> result)
        {
            new Thread(() =>
            {
                _clientSubject.OnNext(result);
                _clientSubject.OnCompleted();
            }).Start();
                
        }

        static Either<ErrorType, TokenDetails> Success(TokenDetails result)
        {
            return Either<ErrorType, TokenDetails>.Ok(result);
        }

        /// <summary>
        /// Wraps the failure in the Either shape that the observer and WebServer both use, with
        /// ErrorType on the failing side.
        /// </summary>
        static Either<ErrorType, TokenDetails> Failed(ErrorType.ErrorCode code, string result)
        {
            return Either<ErrorType, TokenDetails>.Failed(ErrorType.Failed(code, result));
        }
    }

    /// <summary>
    /// The response from a request handler: the text to write back, a status that this constructor
    /// always sets to 200, and whether the server should stop after sending it.
    /// </summary>
    public class WebResult
    {
        public int StatusCode { get; private set; }
        public bool ShouldTerminate { get; private set; }
        public string ResponseText { get; private set; }
        
        public WebResult(string responseText, bool shouldTerminate = false)
        {
            StatusCode = (int) HttpStatusCode.OK;
            ShouldTerminate = shouldTerminate;
            ResponseText = responseText;
        }
    }

    /// <summary>
    /// WebServer's constructor throws this when the listener cannot start, so RequestCodeFromServer
    /// can tell that case apart from other failures.
    /// </summary>
    public class PortException : Exception
    {
        public PortException(string msg) : base(msg) { }        
    }

    /// <summary>
    /// A minimal HTTP listener on localhost that passes each request to one handler function and
    /// writes the returned WebResult as UTF-8.
    /// </summary>
    public class WebServer
    {       
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, WebResult> _responderMethod;
        /// <summary>
        /// Lets the accept loop tell a deliberate Stop from a crash.
        /// </summary>
        private bool _isRunning;

        public int Port { get; private set; }
       
        
        public WebServer(int port, Func<HttpListenerRequest, WebResult> method)
        {
            // Only requests under /redirect/ on this port reach the handler; HttpListener prefixes
            // must end with a slash.
            String listenerPath = "http://localhost:" + port + "/redirect/";
           
            if (!HttpListener.IsSupported)
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");

            if (listenerPath == null || listenerPath.Length == 0)
                throw new ArgumentException("prefixes");

            if (method == null)
                throw new ArgumentException("method");

            Port = port;

            _listener.Prefixes.Add(listenerPath);
            _responderMethod = method;

            try
            {             
                // Starting the listener here lets a bind failure, such as a port already in use,
                // reach the caller as PortException before Run is ever called.
                _listener.Start();
            }
            catch(HttpListenerException)
            {
                throw new PortException("Failed to start server");
            }

            _isRunning = true;
        }

        /// <summary>
        /// The accept loop runs on one thread pool item. GetContext blocks until a request arrives,
        /// and each context is handed to its own work item, so a slow handler does not hold up the
        /// next accept.
        /// </summary>
        public void Run<T>(IObserver<Either<ErrorType, T>> onError)
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                Console.WriteLine("Webserver running...");
                try
                {
                    // Both flags are checked before each accept. A Stop that arrives while
                    // GetContext is blocked ends the loop through the exception instead.
                    while (_isRunning && _listener.IsListening)
                    {
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            WebResult result = null;

                            try
                            {                                
                                result = _responderMethod(ctx.Request);
                                
                                var buf = Encoding.UTF8.GetBytes(result.ResponseText);
                                // The content length is set before writing so the browser knows
                                // where the page ends.
                                ctx.Response.ContentLength64 = buf.Length;
                                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                            }
                            catch (Exception e)
                            {
                                // A handler that throws has notified no one, so the failure is
                                // reported here and the session does not wait forever.
                                if (result == null)
                                {
                                    onError.OnNext(Either<ErrorType, T>.Failed(ErrorType.Failed(ErrorType.ErrorCode.ServerCrashed, e.Message)));
                                    onError.OnCompleted();
                                }
                            }
                            finally
                            {
                                // always close the stream, 
                                ctx.Response.OutputStream.Close();
                                // A result that asks to terminate stops the whole listener once
                                // this response is closed.
                                if (result != null && result.ShouldTerminate)
                                {
                                    Stop();
                                }
                            }
                        }, _listener.GetContext());
                    }
                }
                catch(Exception e)
                {                    
                    // Rarely fails: we expect an exception when stopping
                    if(_isRunning)
                    {
                        // This is reached only while _isRunning is still set, meaning the accept
                        // loop died on its own. The loop is not restarted, and the observer gets
                        // ServerCrashed followed by OnCompleted.
                        Trace.WriteLine("Failed to run server");
                        Trace.WriteLine(e);
                        onError.OnNext(Either<ErrorType, T>.Failed(ErrorType.Failed(ErrorType.ErrorCode.ServerCrashed, e.Message)));
                        onError.OnCompleted();
                    }
                    
                }
            });
        }

        /// <summary>
        /// _isRunning is cleared first so the exception that _listener.Stop raises in the blocked
        /// GetContext is treated as expected. The IsListening check keeps Stop and Close from
        /// running on a listener that has already stopped.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            if(_listener.IsListening)
            {
                _listener.Stop();
                _listener.Close();
            }            
        }
    }
}
