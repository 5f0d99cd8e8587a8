// Stand-in for System.Data.OleDb with the Jet OLE DB provider (a .cyvotor file is a Microsoft Access
// database), which Mono lacks. Compiled into DesktopServerPOC off Windows only: a .cyvotor file here
// is an SQLite database, and the Jet SQL that CyvotorFileUtil sends is turned into SQLite's where
// the two differ.
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    internal class OleDbConnection
    {
        internal SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            Sqlite = new SqliteConnection("Data Source=" + Regex.Match(connectionString, "Data Source=([^;]*)").Groups[1].Value.Trim());
        }

        public void Open() { Sqlite.Open(); }

        public void Close() { Sqlite.Close(); }

        /// <summary>Only the tables collection: one row with TABLE_NAME per user table.</summary>
        public DataTable GetSchema(string collectionName)
        {
            var tables = new DataTable();
            tables.Columns.Add("TABLE_NAME", typeof(string));
            using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'", Sqlite))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    tables.Rows.Add(reader.GetString(0));
            return tables;
        }
    }

    internal class OleDbParameter
    {
        public string Name;
        public object Value { get; set; }
    }

    internal class OleDbParameterCollection : List<OleDbParameter>
    {
        public OleDbParameter Add(string name, OleDbType type)
        {
            var parameter = new OleDbParameter { Name = name };
            Add(parameter);
            return parameter;
        }
    }

    internal class OleDbCommand
    {
        public OleDbConnection Connection { get; set; }
        public string CommandText { get; set; }
        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbCommand() { }

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public int ExecuteNonQuery()
        {
            using (var cmd = ToSqlite())
                return cmd.ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            var cmd = ToSqlite();
            return new OleDbDataReader(cmd, cmd.ExecuteReader());
        }

        /// <summary>
        /// Jet to SQLite: "DELETE * FROM", NOW() plus or minus days, and Format(x,'yyyy').
        /// </summary>
        SqliteCommand ToSqlite()
        {
            string sql = Regex.Replace(CommandText, @"DELETE \* FROM", "DELETE FROM", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"NOW\(\)\s*([-+])\s*(\d+)", "datetime('now', 'localtime', '$1$2 days')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"Format\((.+?),\s*'yyyy'\)", "strftime('%Y', $1)", RegexOptions.IgnoreCase);

            var cmd = new SqliteCommand(sql, Connection.Sqlite);
            foreach (var parameter in Parameters)
                cmd.Parameters.AddWithValue(parameter.Name, parameter.Value);
            return cmd;
        }
    }

    internal class OleDbDataReader
    {
        SqliteCommand _cmd;
        SqliteDataReader _reader;

        internal OleDbDataReader(SqliteCommand cmd, SqliteDataReader reader)
        {
            _cmd = cmd;
            _reader = reader;
        }

        public object this[string name] { get { return _reader[name]; } }

        public bool Read() { return _reader.Read(); }

        public void Close()
        {
            _reader.Close();
            _cmd.Dispose();
        }
    }
}
