/*
 * Checks file setup against the current user's registry settings. A fresh file is set up once and
 * then loads, its token is stored in encrypted form and its sync settings persist. A file replaced
 * by one without setup is set up again. A second setup and a changed computer GUID are both
 * refused. Each test deletes its temp folder at the end.
 */
using System.IO;
using System.Threading.Tasks;
using DesktopServerPOC;
using DesktopServerPOC.Cron;
using DesktopServerPOC.CyvotorFile;
using DesktopServerPOC.Util;
using Xunit;
using static Tests.Fixtures;

namespace Tests
{
    public class SetupTests
    {
        [Fact]
        public async Task SetupThenLoadKeepsTheTokenEncryptedAndTheSyncSettings()
        {
            string path = NewFile();
            var registry = new RegistrySettings();
            var auth = new AuthService(registry);

            var setup = auth.LoadFileSetup(path);
            Assert.Equal(CyvotorFileSetupResultEnum.SetupSuccessful, setup.SetupFile(allowsOverride: true));
            setup.Close();

            var util = new CyvotorFileUtil(path);
            Assert.True(util.IsSetup);
            util.Close();
            // Setup records the file path in the registry settings and the registry's computer
            // GUID in the file, which is the link the mismatch test breaks.
            Assert.Equal(path, registry.CyvotorFile);
            Assert.True(auth.IsCyvotorFileSetup);
            Assert.Equal(registry.ComputerGuid, Values(path).ComputerGuid);

            var result = auth.LoadFile(path);
            Assert.True(result.WasSuccessful);

            // The token is saved in one session and read in a fresh one, so the read does not go
            // through the session that wrote it.
            var session = result.CyvotorFileService.StartSession();
            await session.SaveToken("tok");
            session.Close();
            session = result.CyvotorFileService.StartSession();
            Assert.Equal("tok", await session.GetToken());
            session.Close();
            // The raw stored value differs from the plain token, so the token is not kept as plain
            // text in the file.
            Assert.NotEqual("tok", Values(path).EncryptedToken);

            var settings = new SyncCronSettings { RunAutomaticSync = true };
            settings.SetInterval("Hour");
            result.CyvotorFileService.SaveSyncCronSettings(settings);
            // Saving settings must leave no handle open on the file; the count comes from /proc,
            // so this check works only on Linux.
            Assert.Equal(0, OpenHandles(path));
            var saved = result.CyvotorFileService.GetSyncCronSettings();
            Assert.True(saved.RunAutomaticSync);
            Assert.Equal("Hour", saved.SyncInterval);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void AFileThatLostItsSetupIsSetUpAgainOnStart()
        {
            string path = NewFile();
            var auth = new AuthService(new RegistrySettings());
            SetUp(path);
            // A restored backup without SyncDetails takes the file's place.
            File.Copy(NewFile("CREATE TABLE Backup (Id int)"), path, true);

            // The registry still names this path, so IsCyvotorFileSetup turning false shows that
            // the check reads the file itself.
            Assert.False(auth.IsCyvotorFileSetup);
            var setup = auth.LoadFileSetup(path);
            Assert.Equal(CyvotorFileSetupResultEnum.SetupSuccessful, setup.SetupFile(allowsOverride: true));
            Assert.True(auth.LoadFile(path).WasSuccessful);
            setup.Close();
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void AChangedComputerGuidOrASecondSetupIsRefused()
        {
            string path = NewFile();
            var registry = new RegistrySettings();
            var auth = new AuthService(registry);
            var setup = auth.LoadFileSetup(path);
            setup.SetupFile(allowsOverride: true);
            var before = Values(path);

            // Without allowsOverride a second setup reports AlreadySetup, and the values read
            // before and after must match, so nothing was rewritten.
            Assert.Equal(CyvotorFileSetupResultEnum.AlreadySetup, setup.SetupFile());
            setup.Close();
            var after = Values(path);
            Assert.Equal(before.ComputerGuid, after.ComputerGuid);
            Assert.Equal(before.AuthValues, after.AuthValues);

            // Resetting the registry GUID makes it differ from the one written at setup, so
            // loading fails with ComputerGuidMismatch.
            registry.ResetComputerGuid();
            Assert.Equal(AuthResult.FailureType.ComputerGuidMismatch, auth.LoadFile(path).Failure);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
