using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using DesktopServerPOC;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using Mono.Data.Sqlite;
using Portal;
using SyncGUI.Util;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A .cyvotor file (SQLite here) set up and loaded as the program does, and the portal stand-in.
    /// </summary>
    static class Fixtures
    {
        public static string NewFile(params string[] sql)
        {
            // Each file gets its own random folder, so a test can delete the whole folder
            // afterwards and no two tests share a file.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "test.cyvotor");
            // The empty file is written first so the path exists even when no SQL is given; each
            // statement then runs on its own connection.
            File.WriteAllBytes(path, new byte[0]);
            foreach (var statement in sql)
                Scalar(path, statement);
            return path;
        }

        public static ICyvotorFileService SetUp(string path)
        {
            var auth = new AuthService(new RegistrySettings());
            var setup = auth.LoadFileSetup(path);
            setup.SetupFile(allowsOverride: true);
            setup.Close();
            return auth.LoadFile(path).CyvotorFileService;
        }

        public static object Scalar(string path, string sql)
        {
            using (var con = new SqliteConnection("Data Source=" + path))
            {
                con.Open();
                using (var cmd = new SqliteCommand(sql, con))
                    return cmd.ExecuteScalar();
            }
        }

        public static CyvotorContents Values(string path)
        {
            var util = new CyvotorFileUtil(path);
            var values = util.GetValues();
            util.Close();
            return values;
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// How many of this process's open file handles are on the file (Linux's /proc/self/fd).
        /// </summary>
        public static int OpenHandles(string path)
        {
            var target = new byte[4096];
            // readlink returns -1 on failure, such as a descriptor closed in the meantime, and
            // Math.Max turns that into an empty string that matches no path. Each fd entry links
            // to the opened file's full path, so the path passed in must be in that same absolute
            // form.
            return Directory.GetFiles("/proc/self/fd").Count(fd => Encoding.UTF8.GetString(target, 0, Math.Max(0, readlink(fd, target, target.Length))) == path);
        }

        public static PortalServer StartPortal()
        {
            var portal = new PortalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "changes.xml"),
                Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            portal.Start();
            return portal;
        }

        /// <summary>
        /// Starts the session as the main page does and waits for the one result it delivers.
        /// </summary>
        public static async Task<Either<ErrorType, TokenDetails>> StartSession(ISessionManager manager, bool runAuthentication, Func<Task> meanwhile = null)
        {
            var result = new TaskCompletionSource<Either<ErrorType, TokenDetails>>();
            await manager.StartSessionAsync(Observer.Create<Either<ErrorType, TokenDetails>>(r => result.TrySetResult(r)), runAuthentication);
            if (meanwhile != null)
                await meanwhile();
            // WhenAny returns the delay task if no result arrives within 30 seconds, which fails
            // the assertion instead of hanging the test; TrySetResult ignores any later callback.
            Assert.Same(result.Task, await Task.WhenAny(result.Task, Task.Delay(30000)));
            return result.Task.Result;
        }
    }
}
