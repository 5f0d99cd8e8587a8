/*
 * Reads and writes sync settings and a sync log held in a .cyvotor Access database, applies row
 * changes received from the cloud, and builds a trimmed copy of the file for upload. Each instance
 * opens one Jet connection in its constructor, and the instance methods run their commands on it
 * until Close. EnsureIsSetup creates the SyncDetails and SyncLog tables when SyncDetails is
 * absent. SaveEncryptionInfo then replaces SyncDetails with a single default row, which SaveToken,
 * ClearToken, SaveCredientials and SaveAutoSync update in place and GetValues reads.
 * CompressCyvotorFile and CompactAndRepair are static and use their own connections on a temporary
 * copy.
 */
using DesktopServerPOC.Auth;
using DesktopServerPOC.OAuth2;
using DesktopServerPOC.Util;
using Microsoft.Office.Interop.Access;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Linq;
using System.Xml;
using System.Data.SqlClient;

namespace DesktopServerPOC.Util
{
    /// <summary>
    /// Wraps one open Jet connection to a .cyvotor file; the connection opens in the constructor and
    /// stays open until Close, so every method assumes it is still open.
    /// </summary>
    public class CyvotorFileUtil
    {
        /// <summary>
        /// Kept only to be exposed through CyvotorFile; the connection string is built from it
        /// once, in the constructor.
        /// </summary>
        private string _cyvotorFile;
        private OleDbConnection _con;

        public CyvotorFileUtil(string cyvotorFile)
        {
            _cyvotorFile = cyvotorFile;
            _con = new OleDbConnection(
                "Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + _cyvotorFile);
            // Opening here means construction itself can throw, for example when the file is
            // missing or locked, and the caller is responsible for calling Close.
            _con.Open();
        }

        public void Close()
        {
            _con.Close();
        }

        public void EnsureIsSetup()
        {
            // Only SyncDetails is checked, so a file that already has SyncDetails is treated as
            // set up and nothing is created.
            if (IsSetup)
                return;

            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            // No row is inserted here, so the UPDATE methods affect nothing until
            // SaveEncryptionInfo adds the row.
            cmd.CommandText = @"CREATE TABLE [SyncDetails] ([EncryptDetails] Text, [Key] Text, [ClientId] Text, [ClientSecret] Text, [Token] Text,[ComputerGuid] Text,[AutoSync] Bit,[SyncInterval] Text);";

            cmd.ExecuteNonQuery();

            OleDbCommand cmd2 = new OleDbCommand();
            cmd2.Connection = _con;

            cmd2.CommandText = @"CREATE TABLE [SyncLog] ([UploadResultStatus] Short, [SyncDateTimeUtc] DateTime, [ErrorMessage] Text, [IsAutomatedSync] Bit, [ErrorCode] Short);";
            cmd2.ExecuteNonQuery();
        }

        public bool IsSetup
        {
            get
            {
                List<string> tables = GetTables();
                // Case-sensitive exact match against the TABLE_NAME values reported by the schema.
                if (tables.Find(tbl => tbl.Equals("SyncDetails")) != null)
                    return true;
                else
                    return false;
            }
        }

        public string CyvotorFile
        {
            get
            {
                return _cyvotorFile;
            }
        }

        public void SaveToken(string encryptedToken)
        {
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            // There is no WHERE clause, so every SyncDetails row is updated; after
            // SaveEncryptionInfo that is exactly one row.
            cmd.CommandText = @"UPDATE SyncDetails SET [Token] = @token";

            cmd.Parameters
                .Add("@token", OleDbType.VarWChar)
                .Value = encryptedToken;

            cmd.ExecuteNonQuery();
        }

        public void ClearToken()
        {
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            // Stores an empty string rather than NULL, so GetValues reads back an empty token.
            cmd.CommandText = @"UPDATE SyncDetails SET [Token] = ''";

            cmd.ExecuteNonQuery();
        }

        private List<string> GetTables()
        {
            DataTable dt = _con.GetSchema("Tables");

            List<string> tables = new List<string>();
            foreach (DataRow row in dt.Rows)
            {
                // Every table the schema reports is listed; IsSetup only looks for one name in it.
                tables.Add(row.Field<string>("TABLE_NAME"));
            }
            return tables;
        }

        public void SaveCredientials(string encryptedClientId, string encryptedClientSecret)
        {
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            cmd.CommandText = @"UPDATE [SyncDetails] SET [ClientId] = @id, [ClientSecret] = @secret";

            // OleDb binds parameters by position, not by name, so they must be added in the same
            // order as their placeholders appear in the SQL.
            cmd.Parameters
                .Add("@id", OleDbType.VarWChar)
                .Value = encryptedClientId;

            cmd.Parameters
                .Add("@secret", OleDbType.VarWChar)
                .Value = encryptedClientSecret;

            cmd.ExecuteNonQuery();
        }

        public void SaveAutoSync(bool autoSync, string syncInterval)
        {
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            cmd.CommandText = @"UPDATE [SyncDetails] SET [AutoSync] = @autoSync, [SyncInterval] = @interval";

            // AutoSync is a Bit column, written with OleDb Boolean; the order of Add calls matches
            // the placeholder order.
            cmd.Parameters
                .Add("@autoSync", OleDbType.Boolean)
                .Value = autoSync;

            cmd.Parameters
                .Add("@interval", OleDbType.VarWChar)
                .Value = syncInterval;

            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Reads only the first row. With an empty table the reader has no current row, the first
        /// field access throws, and the catch returns a CyvotorContents with every field unset.
        /// </summary>
        public CyvotorContents GetValues()
        {
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            cmd.CommandText = "Select * FROM SyncDetails";
            OleDbDataReader reader = cmd.ExecuteReader();

            reader.Read();

            CyvotorContents values = new CyvotorContents();
            try
            {
                values.AuthValues = reader["EncryptDetails"].ToString();
                values.EncryptedKey = reader["Key"].ToString();
                values.EncryptedClientSecret = reader["ClientSecret"].ToString();
                values.EncryptedToken = reader["Token"].ToString();
                values.ComputerGuid = reader["ComputerGuid"].ToString();
                // The (bool) cast throws on a DBNull AutoSync. The catch absorbs it, so
                // SyncInterval and EncryptedClientId stay unset while the fields read before it
                // keep their values.
                values.AutomaticallySync = (bool)reader["AutoSync"];
                values.SyncInterval = reader["SyncInterval"].ToString();
                values.EncryptedClientId = reader["ClientId"].ToString();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Error Getting Data");
            }

            reader.Close();

            return values;
        }

        public void LogSyncResult(CyvotorUploadResultEnum status, DateTime timeOfSync, string errorMessage, bool isAutomated, OAuth2.ErrorType.ErrorCode errorCode)
        {
            // The ErrorMessage column gets an empty string instead of NULL when no message is
            // given.
            if (errorMessage == null)
                errorMessage = "";

            //access does not allow sub second precision
            //http://stackoverflow.com/questions/6533890/ms-access-and-milliseconds
            var truncateTicks = timeOfSync.Ticks % TimeSpan.TicksPerSecond;
            // Worked example: 12:00:05.750 has 7,500,000 ticks past the whole second; subtracting
            // them gives 12:00:05 with the same Kind.
            DateTime rounded = new DateTime(timeOfSync.Ticks - truncateTicks, timeOfSync.Kind);

            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            cmd.CommandText = @"INSERT INTO [SyncLog]([UploadResultStatus], [SyncDateTimeUtc], [ErrorMessage], [IsAutomatedSync], [ErrorCode]) VALUES (@status, @syncTime, @errorMessage, @isAuto, @errorCode)";

            cmd.Parameters
                .Add("@status", OleDbType.Integer)
                .Value = (int)status;

            cmd.Parameters
                .Add("@syncTime", OleDbType.DBTimeStamp)
                .Value = rounded;

            cmd.Parameters
                .Add("@errorMessage", OleDbType.VarWChar)
                .Value = errorMessage;

            cmd.Parameters
                .Add("@isAuto", OleDbType.Boolean)
                .Value = isAutomated;

            cmd.Parameters
                .Add("@errorCode", OleDbType.Integer)
                .Value = (int)errorCode;

            cmd.ExecuteNonQuery();
        }
        
        public void SaveEncryptionInfo(string computerGuid, PublicAuthValues2 encryption)
        {
            string serialized = encryption.SerializeUserKeyDetails();

            OleDbCommand deleteCommand = new OleDbCommand();
            deleteCommand.Connection = _con;

            // Clearing first keeps SyncDetails at exactly one row, which is the row that the
            // UPDATE methods without WHERE clauses and the first-row read in GetValues rely on.
            // Any saved credentials, token and sync settings are discarded.
            deleteCommand.CommandText = @"DELETE * FROM [SyncDetails]";
            deleteCommand.ExecuteNonQuery();

            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = _con;

            // Defaults are an empty client id, secret and token, AutoSync false and SyncInterval
            // "Day"; the Key column is not set.
            cmd.CommandText = @"INSERT INTO SyncDetails ([ComputerGuid], [EncryptDetails], [ClientId], [ClientSecret], [Token], [AutoSync], [SyncInterval]) VALUES (@guid, @details, """", """", """", false, ""Day"")";

            cmd.Parameters
                .Add("@guid", OleDbType.VarWChar)
                .Value = computerGuid;

            cmd.Parameters
                .Add("@details", OleDbType.VarWChar)
                .Value = serialized;

            cmd.ExecuteNonQuery();
        }

        public string ApplyCloudChanges(string cloudResponse)
        {
            Debug.WriteLine("Response: " + cloudResponse);

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(cloudResponse);

                XmlElement elem = doc.DocumentElement;
                // Each /NewDataSet/Table1 element describes one column change to one row, named by
                // table, id column and id value.
                XmlNodeList nodes = elem.SelectNodes("/NewDataSet/Table1");

                foreach (XmlNode node in nodes)
                {
                    // Per-change try: a missing child element makes the indexer return null and
                    // throw, and any failure is only written to Debug before the loop moves on to
                    // the next change.
                    try
                    {
                        string SQL = "";

                        string TableName = node["TableName"].InnerText;
                        string TableId = node["TableId"].InnerText;
                        string ColumnName = node["ColumnName"].InnerText;
                        string Value = node["Value"].InnerText;
                        string UTCDate = node["UTCDate"].InnerText;
                        string DoneBy = node["DoneBy"].InnerText;
                        string DoneById = node["DoneById"].InnerText;
                        string upType = node["Type"].InnerText;
                        string firmId = node["firm_id"].InnerText;
                        string colID = node["TableIdName"].InnerText;

                        try
                        {
                            // Date and time columns arrive as UTC and are converted to the local
                            // date, keeping only yyyy-MM-dd, so any time of day is dropped. For
                            // example, at UTC-5 a value at 03:00 UTC becomes the previous local
                            // day.
                            if (ColumnName.Contains("Date") || ColumnName == "TimeTo" || ColumnName == "TimeFrom")
                            {
                                var date = Convert.ToDateTime(Value);
                                var date2 = DateTime.SpecifyKind(date, DateTimeKind.Utc);
                                var localDate = date2.ToLocalTime();
                                Debug.WriteLine(localDate.ToString("yyyy-MM-dd"));
                                Value = localDate.ToString("yyyy-MM-dd");
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.ToString());
                            // An unparseable date is replaced with 1899-12-30, the marker that
                            // later makes the update write NULL.
                            Value = "1899-12-30";
                            Debug.WriteLine("UPDATE " + TableName + " SET " + ColumnName + " = '" + Value + "' WHERE " + colID + " = " + TableId + ";");
                        }

                        long parsedId;
                        // Table and column names cannot be parameters, so they are limited to
                        // letters, digits and underscores, and the row id must parse as a long
                        // before it goes into the SQL text. A failing change throws into the
                        // per-change catch and is skipped.
                        if (!IsSafeIdentifier(TableName) || !IsSafeIdentifier(ColumnName) || !IsSafeIdentifier(colID) || !long.TryParse(TableId, out parsedId))
                            throw new Exception("Invalid change received for table " + TableName);

                        // Any value equal to 1899-12-30, whether produced above or received as
                        // text, sets the column to NULL.
                        if (Value == "1899-12-30")
                            SQL = "UPDATE " + TableName + " SET " + ColumnName + " = NULL WHERE " + colID + " = " + TableId + ";";
                        else
                            SQL = "UPDATE " + TableName + " SET " + ColumnName + " = @value WHERE " + colID + " = " + TableId + ";";

                        Debug.WriteLine(SQL);

                        OleDbCommand cmd = new OleDbCommand();
                        cmd.Connection = _con;

                        cmd.CommandText = SQL;
                        if (Value != "1899-12-30")
                        {
                            // The value is always sent as text. Conversion to the column's type
                            // happens in the database, and a failed conversion throws into the
                            // per-change catch.
                            cmd.Parameters
                                .Add("@value", OleDbType.VarWChar)
                                .Value = Value;
                        }
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.ToString());
                    }
                }
            }
            catch (XmlException)
            {
                // An error string is returned only for unparseable XML or failures outside the
                // per-change loop. A null return means the document was processed, even if
                // individual changes were skipped.
                return "An XML file was not found.";
            }
            catch (Exception ex)
            {
                return "Error: " + ex.ToString();
            }
            return null;
        }

        private static bool IsSafeIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, "^[A-Za-z0-9_]+$");
        }

        /// <summary>
        /// Compresex file and returns path
        /// </summary>
        /// <param name="cyvotorFile"></param>
        /// <returns></returns>
        public static string CompressCyvotorFile(string cyvotorFile)
        {
            // The random name gives each call its own copy, so the delete below only matters on a
            // name collision.
            string fileName = Path.GetRandomFileName() + ".cyvotor";
            string tmpDirectory = Path.Combine(Path.GetTempPath(), "ClientTrack", "TmpCyvotor");
            string compressedCyvotorFileLocation = Path.Combine(tmpDirectory, fileName);

            Directory.CreateDirectory(tmpDirectory);
            if (File.Exists(compressedCyvotorFileLocation))
                File.Delete(compressedCyvotorFileLocation);

            // The source file is only read. All drops, deletes and compaction happen on this copy,
            // whose path is returned.
            File.Copy(cyvotorFile, compressedCyvotorFileLocation);

            string connectionString = "Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + compressedCyvotorFileLocation;
            OleDbConnection schemaCon = new OleDbConnection(connectionString);
            // schemaCon stays open while the table list is walked, and cmdCon is opened and closed
            // around each statement.
            OleDbConnection cmdCon = new OleDbConnection(connectionString);

            schemaCon.Open();
            DataTable tables = schemaCon.GetSchema("tables");

            foreach (DataRow row in tables.Rows)
            {
                string tableName = row["TABLE_NAME"].ToString();

                // Any table outside this keep-list is dropped, except names containing MSys, which
                // are left in place.
                if (tableName != "Companies" && tableName != "CompaniesNotes" && tableName != "ContactLinks" && tableName != "Contacts"
                    && tableName != "MissingInfo" && tableName != "Schedule" && tableName != "ScheduleTypes" && tableName != "Tasks"
                    && tableName != "Appointments" && tableName != "OperatingProcedures" && tableName != "GlobalGeneralSettings"
                    && tableName != "OperatingProcedureNotes" && tableName != "AccountantEmployeeInfo" && tableName != "ContactsNotes"
                    && tableName != "PersonalTaxStatus" && !tableName.Contains("MSys"))
                {
                    // A table that cannot be dropped is logged and kept. The finally closes cmdCon
                    // so the next Open does not throw on an already open connection.
                    try
                    {
                        cmdCon.Open();
                        OleDbCommand dropCmd = new OleDbCommand("DROP TABLE [" + tableName + "]", cmdCon);
                        OleDbDataReader dropReader = dropCmd.ExecuteReader();
                        dropReader.Close();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Failed to drop table: " + tableName);
                        Debug.WriteLine(ex.ToString());
                    }
                    finally
                    {
                        cmdCon.Close();
                    }
                    // Dropped tables skip the pruning below.
                    continue;
                }

                string pruneSql = null;
                // Access date arithmetic counts in days, so NOW() - 180 is 180 days before the
                // current moment.
                if (tableName == "Schedule")
                    pruneSql = "DELETE FROM Schedule WHERE CalendarDate < NOW() - 180;";
                else if (tableName == "PersonalTaxStatus")
                    pruneSql = "DELETE FROM PersonalTaxStatus WHERE TaxYear < Format(NOW() - 366,'yyyy');";
                else if (tableName == "Tasks")
                    pruneSql = "DELETE FROM Tasks WHERE DateFrom < NOW() - 90;";
                else if (tableName == "MissingInfo")
                    pruneSql = "DELETE FROM MissingInfo where ResolvedFlag = 1;";
                else if (tableName == "Appointments")
                    pruneSql = "DELETE FROM Appointments WHERE DateFrom < NOW() - 60 OR DateFrom > NOW() + 365";
                else if (tableName == "Contacts")
                    pruneSql = "DELETE FROM Contacts WHERE FirstName IS NULL AND LastName IS NULL AND PersonalEmail IS NULL";

                // Unlike the drops, a prune that fails is not caught, so its exception leaves this
                // method.
                if (pruneSql != null)
                {
                    cmdCon.Open();
                    OleDbCommand pruneCmd = new OleDbCommand(pruneSql, cmdCon);
                    OleDbDataReader pruneReader = pruneCmd.ExecuteReader();
                    pruneReader.Close();
                    cmdCon.Close();
                }
            }

            schemaCon.Close();

            try
            {
                // A new Access automation instance performs the compaction. If it fails, the
                // pruned but uncompacted copy is still returned.
                CompactAndRepair(compressedCyvotorFileLocation, new Microsoft.Office.Interop.Access.Application());
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to compress file, uploading anyway");
            }

            return compressedCyvotorFileLocation;
        }

        private static void CompactAndRepair(string accessFile, Microsoft.Office.Interop.Access.Application app)
        {
            // The compacted output goes to a new random name in the same directory, because it
            // must be written somewhere other than accessFile, and is then copied back over
            // accessFile.
            string tmpfile = Path.Combine(Path.GetDirectoryName(accessFile), Path.GetRandomFileName() + Path.GetExtension(accessFile));

            app.CompactRepair(accessFile, tmpfile, false);

            app.Visible = false;

            FileInfo compressed = new FileInfo(tmpfile);
            // Overwrites the copy with the compacted version and then removes the temporary file,
            // so only the path the caller received remains.
            compressed.CopyTo(accessFile, true);
            compressed.Delete();
        }
    }
}
