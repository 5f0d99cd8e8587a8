/*
 * Sends the sync calls to the portal through one shared helper, Send. Send attaches the bearer
 * token, reads the body and maps the HTTP status or any transport exception to a failure kind.
 * UploadCyvotor posts the compressed file once. PollCyvotorStatus then repeats the status request
 * until the body names Complete, a request fails, or the attempts run out.
 */
using DesktopServerPOC.OAuth2;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DesktopServerPOC.Util
{
    /// <summary>
    /// The portal's sync requests. Each sends the token in the Authorization header; a 401 gives
    /// Auth_Failure and a portal that cannot be reached gives Failed_to_Connect.
    /// </summary>
    public class Requests
    {
        /// <summary>
        /// With one-second waits, 60 attempts allow about a minute of waiting before TimedOut is
        /// returned.
        /// </summary>
        const int POLL_ATTEMPTS = 60;
        const int POLL_DELAY_MS = 1000;

        OAuthUris _uris;

        public Requests(OAuthUris uris)
        {
            _uris = uris;
        }

        public Task<HttpRequestResult<string>> GetCloudChanges(TokenDetails token)
        {
            return Send(token, client => client.GetAsync(_uris.CloudChangesUri), RequestResultFailureEnum.BadStatusCode);
        }

        public async Task<HttpRequestResult<int>> UploadCyvotor(string compressedCyvotorPath, TokenDetails token)
        {
            // The whole compressed file is read into memory before the request is sent.
            var content = new ByteArrayContent(File.ReadAllBytes(compressedCyvotorPath));
            var result = await Send(token, client => client.PostAsync(_uris.UploadUri, content), RequestResultFailureEnum.File_Upload_Rejected);
            return result.Convert(0);
        }

        /// <summary>
        /// Asks for the upload's state until the portal reports Complete, at most POLL_ATTEMPTS
        /// times; past that the result is TimedOut.
        /// </summary>
        public async Task<HttpRequestResult<int>> PollCyvotorStatus(TokenDetails token)
        {
            for (int i = 0; i < POLL_ATTEMPTS; i++)
            {
                var result = await Send(token, client => client.GetAsync(_uris.StatusUri), RequestResultFailureEnum.BadStatusCode);
                // Any failure from Send, including a 401, ends polling at once.
                if (!result.WasSuccessful)
                    return result.Convert(0);

                CyvotorFilePollResult status;
                // A body that does not parse as CyvotorFilePollResult, or parses to anything but
                // Complete, leads to a wait and another poll.
                if (Enum.TryParse(result.Value, out status) && status == CyvotorFilePollResult.Complete)
                    return result.Convert((int)status);

                await Task.Delay(POLL_DELAY_MS);
            }
            return HttpRequestResult<int>.Error(0, RequestResultFailureEnum.TimedOut, "The upload was not processed in time");
        }

        async Task<HttpRequestResult<string>> Send(TokenDetails token, Func<HttpClient, Task<HttpResponseMessage>> request, RequestResultFailureEnum badStatus)
        {
            try
            {
                var httpClient = SessionManager.GetHttpClient();
                // The header goes on the client's defaults, so it applies to every later request
                // made with that client.
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                var response = await request(httpClient);
                // The body is read before the status check so that failure results carry the
                // portal's text.
                string body = await response.Content.ReadAsStringAsync();

                // 401 is tested first so it maps to Auth_Failure rather than to the caller's
                // badStatus. Any other status except 200, even 201 or 204, gives badStatus.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    return HttpRequestResult<string>.Error(body, RequestResultFailureEnum.Auth_Failure, "Unauthorized");
                if (response.StatusCode != HttpStatusCode.OK)
                    return HttpRequestResult<string>.Error(body, badStatus, "Bad status code " + (int)response.StatusCode);

                return new HttpRequestResult<string>((int)response.StatusCode, body);
            }
            catch (HttpRequestException e)
            {
                return HttpRequestResult<string>.Error(null, RequestResultFailureEnum.Failed_to_Connect, e.Message);
            }
            catch (TaskCanceledException e)
            {
                // HttpClient reports its own timeout as a TaskCanceledException, hence TimedOut.
                // Other exception types propagate to the caller.
                return HttpRequestResult<string>.Error(null, RequestResultFailureEnum.TimedOut, e.Message);
            }
        }
    }
}
