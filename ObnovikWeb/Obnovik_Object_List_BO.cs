/*
 * Gives shared access to the Obnovik database and looks up alert types and import frames by their
 * code.
 */
using System;

namespace ObnovikWeb
{
    public class Obnovik_Object_List_BO
    {
        private static Obnovik_SQL _SQL;

        /// <summary>
        /// The Obnovik database; unset, the one of the running program's own config file
        /// </summary>
        public static Obnovik_SQL SQL
        {
            get
            {
                // Built on first read from the current domain's config file path; a value that is
                // set replaces it, and setting null makes the next read build a new one.
                if (_SQL == null)
                {
                    _SQL = new Obnovik_SQL(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                }
                return _SQL;
            }
            set { _SQL = value; }
        }

        /// <summary>
        /// The alert type or import frame with that code, or null
        /// </summary>
        public static object Get_Object(Obnovik_Type type, string code)
        {
            // Read once, so the query and any import frame it creates use the same Obnovik_SQL.
            Obnovik_SQL sql = SQL;
            // Any other type, such as File or Alert, falls through to null.
            if (type == Obnovik_Type.Alert_Type)
            {
                foreach (object[] row in sql.Read("SELECT code, description, email FROM alert_type WHERE code = @p0", code))
                {
                    // Returns from inside the loop, so only the first matching row is used, and a
                    // code with no row gives null.
                    return new Obnovik_Alert_Type_BO((string)row[0], (string)row[1], (string)row[2]);
                }
            }
            else if (type == Obnovik_Type.Import_Frame)
            {
                foreach (object[] row in sql.Read("SELECT code, sheet_name, table_name, key_column FROM import_frame WHERE code = @p0", code))
                {
                    return new Obnovik_Import_Frame_BO(sql, (string)row[0], (string)row[1], (string)row[2], (string)row[3]);
                }
            }
            return null;
        }
    }
}
