using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

using Microsoft.Data.Sqlite;

namespace ObnovikWeb
{
    /// <summary>
    /// Every query opens and closes its own connection; nothing is shared between calls.
    /// </summary>
    public class Obnovik_SQL
    {
        private string connectionString;

        /// <summary>
        /// Reads the connection string "Obnovik" of a config file; a relative Data Source is taken beside that file
        /// </summary>
        public Obnovik_SQL(string configFile)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = configFile;
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);

            // A config file without an "Obnovik" connection string makes this throw. Path.Combine
            // keeps an absolute Data Source as it is, and puts a relative one beside the config
            // file. Example: "db\o.db" with "C:\app\x.config" becomes "C:\app\db\o.db".
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(config.ConnectionStrings.ConnectionStrings["Obnovik"].ConnectionString);
            // Native SQLite does not map "\" as Mono does (MONO_IOMAP)
            builder.DataSource = Path.Combine(Path.GetDirectoryName(configFile), builder.DataSource).Replace('\\', Path.DirectorySeparatorChar);
            // The database is shipped: a missing file is not created
            builder.Mode = SqliteOpenMode.ReadWrite;
            // Each connection opens the file anew: a pooled one would still read a file that was replaced or deleted
            builder.Pooling = false;
            connectionString = builder.ToString();
        }

        /// <summary>
        /// Never throws when the open fails: the helper comes back with connectionState false and
        /// connectionError set. The caller owns the helper and must dispose it either way.
        /// </summary>
        public Obnovik_SQL_Helper SafeConnect()
        {
            Obnovik_SQL_Helper helper = new Obnovik_SQL_Helper(new SqliteConnection(connectionString));
            try
            {
                helper.Connection.Open();
                // A file that is not a database fails at its first read
                using (SqliteCommand command = helper.Command("SELECT COUNT(*) FROM sqlite_master"))
                {
                    command.ExecuteScalar();
                }
                // Set only once the probe read has succeeded.
                helper.connectionState = true;
            }
            catch (Exception e)
            {
                Obnovik_Log.WriteLine("SafeConnect Error", e);
                helper.connectionError = e;
            }
            return helper;
        }

        /// <summary>
        /// The table name is the type name in lower case. Example: with a largest rowid of 7 in
        /// table "alert", Obnovik_Type.Alert gives "Alert_8". An empty table gives "Alert_1".
        /// </summary>
        public string Get_New_Object_Code(Obnovik_Type type)
        {
            // The type's name and the next number of its table
            return type + "_" + Read("SELECT IFNULL(MAX(rowid), 0) + 1 FROM " + type.ToString().ToLower())[0][0];
        }

        public void Save(Obnovik_File_BO file)
        {
            // A row clashing on a unique key of the table is replaced rather than added again.
            Execute("INSERT OR REPLACE INTO file (code, name) VALUES (@p0, @p1)", file.Code, file.Name);
        }

        public void Save(Obnovik_Alert_BO alert)
        {
            Execute("INSERT OR REPLACE INTO alert (code, description, alert_type, person, object_code, creation_date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                alert.Code, alert.Description, alert.Alert_Type == null ? null : alert.Alert_Type.Code, alert.Person, alert.Object_Code, alert.Creation_Date);
        }

        internal void Execute(string text, params object[] values)
        {
            using (Obnovik_SQL_Helper helper = SafeConnect())
            using (SqliteCommand command = helper.Command(text, values))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rows are copied out before the connection closes, with database NULL turned into null.
        /// No rows gives an empty list.
        /// </summary>
        internal List<object[]> Read(string text, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            using (Obnovik_SQL_Helper helper = SafeConnect())
            using (SqliteCommand command = helper.Command(text, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// Wraps one connection from SafeConnect together with the outcome of opening it.
    /// </summary>
    public class Obnovik_SQL_Helper : IDisposable
    {
        public bool connectionState;
        // Why the connection failed to open (SafeConnect), or null
        internal Exception connectionError;

        internal SqliteConnection Connection;

        internal Obnovik_SQL_Helper(SqliteConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// A command of this connection; the values are its parameters @p0, @p1, ...
        /// </summary>
        internal SqliteCommand Command(string text, params object[] values)
        {
            // A connection that failed to open runs no command: its open error is the one to see
            if (connectionError != null)
            {
                // Rethrown with its original stack trace.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(connectionError).Throw();
            }
            SqliteCommand command = Connection.CreateCommand();
            command.CommandText = text;
            for (int i = 0; i < values.Length; i++)
            {
                // A null value is bound as DBNull.Value so it is stored as SQL NULL. Example:
                // values ("F_1", "a.txt") bind @p0 = "F_1" and @p1 = "a.txt".
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            return command;
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
