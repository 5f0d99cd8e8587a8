// Stand-in for System.Diagnostics.Process.Start(url), which under Mono cannot open a browser
// (it throws Win32Exception). Compiled into DesktopServerPOC off Windows only. It loads the page
// as a browser would: a GET that follows redirects, on a background thread, so the sign-in page's
// redirect reaches the app's local listener.
using System.Net.Http;
using System.Threading;

namespace System.Diagnostics
{
    internal class Process
    {
        public static void Start(string url)
        {
            new Thread(() =>
            {
                try
                {
                    using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }))
                    {
                        client.GetAsync(url).Result.Dispose();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Browser stand-in could not load " + url + ": " + e.Message);
                }
            }) { IsBackground = true }.Start();
        }
    }
}
