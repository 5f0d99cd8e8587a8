// Stand-in for Microsoft Access (the host program behind Microsoft.Office.Interop.Access.Application),
// compiled into DesktopServerPOC off Windows only. A .cyvotor file here is an SQLite database
// (see OleDb.cs), so CompactRepair compacts the source into the destination with SQLite's VACUUM INTO.
using Mono.Data.Sqlite;

namespace Microsoft.Office.Interop.Access
{
    public class ApplicationClass : Application
    {
        public bool Visible { get; set; }

        public bool CompactRepair(string SourceFile, string DestinationFile, bool LogFile = false)
        {
            using (var con = new SqliteConnection("Data Source=" + SourceFile))
            {
                con.Open();
                using (var cmd = new SqliteCommand("VACUUM INTO @dest", con))
                {
                    cmd.Parameters.AddWithValue("@dest", DestinationFile);
                    cmd.ExecuteNonQuery();
                }
            }
            return true;
        }
    }
}
