using System;
using System.IO;
using System.Threading.Tasks;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using SyncGUI.Util;
using Xunit;
using static Tests.Fixtures;

namespace Tests
{
    public class SyncTests
    {
        /// <summary>
        /// The rows serve the pruning checks: a filled and an empty contact, an old and a current
        /// schedule entry, and a resolved and an unresolved missing-info row.
        /// </summary>
        static string NewOfficeFile()
        {
            return NewFile(
                "CREATE TABLE Contacts (ContactId Integer, FirstName Text, LastName Text, PersonalEmail Text, BirthDate DateTime)",
                "INSERT INTO Contacts VALUES (1, 'Bob', 'Smith', 'bob@example.com', NULL), (2, NULL, NULL, NULL, NULL)",
                "CREATE TABLE Tasks (TaskId Integer, DateFrom DateTime, DateCompleted DateTime)",
                "INSERT INTO Tasks VALUES (1, datetime('now'), '2026-01-01')",
                "CREATE TABLE Schedule (ScheduleId Integer, CalendarDate DateTime)",
                "INSERT INTO Schedule VALUES (1, '2000-01-01'), (2, datetime('now'))",
                "CREATE TABLE MissingInfo (MissingInfoId Integer, ResolvedFlag Integer)",
                "INSERT INTO MissingInfo VALUES (1, 1), (2, 0)",
                "CREATE TABLE Invoices (InvoiceId Integer)");
        }

        [Fact]
        public async Task SyncAppliesTheChangesThenUploadsThePrunedCopyAndLogsIt()
        {
            string path = NewOfficeFile();
            var factory = new SessionFactory(SetUp(path));
            var portal = StartPortal();
            var uris = OAuthUris.TestUris2();
            var manager = factory.SessionManager(uris);
            var token = (await StartSession(manager, true)).Value;
            manager.CloseSession();

            var uploader = factory.GetCyvotorUploader();
            Assert.True((await uploader.SyncCloudChanges(uris, token)).WasSuccessful);
            Assert.Equal("Ada", Scalar(path, "SELECT FirstName FROM Contacts WHERE ContactId = 1"));
            // The expected text is a UTC time half an hour before midnight, converted to local
            // time and cut to a date. It rolls to the next day in zones ahead of UTC, so the
            // assertion holds in any zone.
            string birthDate = DateTime.SpecifyKind(new DateTime(1990, 5, 17, 23, 30, 0), DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd");
            Assert.Equal(birthDate, Scalar(path, "SELECT CAST(BirthDate AS Text) FROM Contacts WHERE ContactId = 1"));
            Assert.Equal(DBNull.Value, Scalar(path, "SELECT DateCompleted FROM Tasks"));

            string copy = uploader.CompressCyvotor();
            // Four tables remain in the copy, it has no free pages, only the current schedule row
            // and the unresolved missing-info row survive, and one of the two contacts is dropped.
            Assert.Equal(4L, Scalar(copy, "SELECT count(*) FROM sqlite_master WHERE type = 'table'"));
            Assert.Equal(0L, Scalar(copy, "PRAGMA freelist_count"));
            Assert.Equal(2L, Scalar(copy, "SELECT ScheduleId FROM Schedule"));
            Assert.Equal(2L, Scalar(copy, "SELECT MissingInfoId FROM MissingInfo"));
            Assert.Equal(1L, Scalar(copy, "SELECT count(*) FROM Contacts"));

            var uploaded = await uploader.UploadCyvotor(uris, copy, token);
            portal.Stop();
            Assert.True(uploaded.WasSuccessful);
            // The portal keeps the last upload on disk, and those bytes must equal the pruned copy
            // byte for byte.
            Assert.Equal(File.ReadAllBytes(copy), File.ReadAllBytes(portal.LastUploadPath));

            // The result is logged to the original file's SyncLog, not the copy, and the status is
            // stored as the enum's integer value.
            uploader.LogResult(uploaded, DateTime.UtcNow, false);
            uploader.Close();
            Assert.Equal((long)CyvotorUploadResultEnum.Succeeded, Scalar(path, "SELECT UploadResultStatus FROM SyncLog"));
        }

        [Fact]
        public async Task AnUnknownTokenNeedsANewSignInAndNoPortalFailsToConnect()
        {
            string path = NewOfficeFile();
            var uploader = new SessionFactory(SetUp(path)).GetCyvotorUploader();
            // The portal never issued this token, so while the portal runs both calls report
            // UnAuthorized. After Stop the same call reports UnexpectedFailure, which tells a dead
            // connection apart from a refused token.
            var unknown = TokenDetails.Create("unknown");

            var portal = StartPortal();
            var changes = await uploader.SyncCloudChanges(OAuthUris.TestUris2(), unknown);
            var upload = await uploader.UploadCyvotor(OAuthUris.TestUris2(), path, unknown);
            portal.Stop();
            var offline = await uploader.SyncCloudChanges(OAuthUris.TestUris2(), unknown);
            uploader.Close();

            Assert.Equal(CyvotorUploadResultEnum.UnAuthorized, changes.UploadResult);
            Assert.Equal(CyvotorUploadResultEnum.UnAuthorized, upload.UploadResult);
            Assert.Equal(CyvotorUploadResultEnum.UnexpectedFailure, offline.UploadResult);
        }

        [Fact]
        public void CloudChangesMustBeXmlAndUnsafeNamesAreSkipped()
        {
            var util = new CyvotorFileUtil(NewOfficeFile());
            // Builds one change row in the XML format that ApplyCloudChanges reads, aimed at
            // contact 1 through the ContactId column.
            string Change(string table, string column, string value) =>
                $"<Table1><TableName>{table}</TableName><TableId>1</TableId><ColumnName>{column}</ColumnName><Value>{value}</Value>"
                + "<UTCDate/><DoneBy/><DoneById/><Type/><firm_id/><TableIdName>ContactId</TableIdName></Table1>";

            // Text that is not XML is rejected with this message, while a valid change set returns
            // null.
            Assert.Equal("An XML file was not found.", util.ApplyCloudChanges("not xml"));
            // The first change's table name carries a second statement and is skipped; the valid
            // LastName change in the same set still applies, and the Tasks row survives.
            Assert.Null(util.ApplyCloudChanges("<NewDataSet>" + Change("Contacts; DROP TABLE Tasks", "FirstName", "Eve")
                + Change("Contacts", "LastName", "Lovelace") + "</NewDataSet>"));
            util.Close();

            string path = util.CyvotorFile;
            Assert.Equal("Bob", Scalar(path, "SELECT FirstName FROM Contacts WHERE ContactId = 1"));
            Assert.Equal("Lovelace", Scalar(path, "SELECT LastName FROM Contacts WHERE ContactId = 1"));
            Assert.Equal(1L, Scalar(path, "SELECT count(*) FROM Tasks"));
        }
    }
}
