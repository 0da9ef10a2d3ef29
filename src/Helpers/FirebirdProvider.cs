/*
 * Reads metadata from Firebird servers: the engine version, which users are attached to a
 * database, and the company names that become database aliases. Each query goes through
 * GetFbDataReader, which opens the caller's connection and ties the connection's lifetime to the
 * returned reader. IsFreeConnection calls GetVersion first, saves the version into the local
 * settings, and uses the major number to shape its attachment query. The public query methods
 * close their connection and clear every Firebird pool before returning. GetHotelDatabases turns
 * each company name into an alias through NameToAlias.
 */
using FirebirdSql.Data.FirebirdClient;

using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudDataRecoveryService.Helpers
{
    public static class FirebirdProvider
    {
        /// <summary>
        /// The connection must be closed on entry because Open is called unconditionally. Because
        /// the reader uses CommandBehavior.CloseConnection, closing or disposing the reader also
        /// closes the connection.
        /// </summary>
        public static FbDataReader GetFbDataReader(FbConnection connection, string sqlQuery)
        {
            connection.Open();

            FbCommand myCommand = new FbCommand
            {
                CommandText = sqlQuery,
                Connection = connection,
                CommandType = CommandType.Text
            };
            return myCommand.ExecuteReader(CommandBehavior.CloseConnection);
        }
        public static FBVersion GetVersion(string connectionString)
        {
            // Stays at 0.0 if the query returns no row.
            FBVersion result = new FBVersion();
            using (FbConnection connection = new FbConnection(connectionString))
            {
                string query = @"SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION') as version from rdb$database;";

                FbDataReader reader = GetFbDataReader(connection, query);
                if (!reader.IsClosed)
                {
                    // RDB$DATABASE has a single row, so this loop runs once. The version string is
                    // split on dots, so "4.0.2" gives major 4 and minor 0. A string without a dot
                    // would throw when index 1 is read.
                    while (reader.Read())
                    {
                        string version = Convert.ToString(reader["version"]);
                        result.MajorVersion = Convert.ToInt32(version.Split(".".ToCharArray())[0]);
                        result.MinorVersion = Convert.ToInt32(version.Split(".".ToCharArray())[1]);
                    }
                }
                connection.Close();
                FbConnection.ClearAllPools();
            }
            return result;
        }

        public class FBVersion
        {
            public int MajorVersion { get; set; }
            public int MinorVersion { get; set; }
        }
        /// <summary>
        /// Returns free only when every listed attachment belongs to the user configured for the
        /// application's prefix. The first other user found is returned untrimmed, as read. As a
        /// side effect, it refreshes the stored Firebird version.
        /// </summary>
        public static FreeConnectionResult IsFreeConnection(string connectionString, ApplicationItem applicationItem)
        {
             var ldb = LocalDatabase.Get();

            // Prefix "R" reads the version from SHOPAUTO, and any other prefix, such as "H", reads
            // it from "H_CFG". Both use the admin connection string, not the caller's.
            string dbname = applicationItem.Prefix == "R" ? "SHOPAUTO" : applicationItem.Prefix + "_CFG";

            FBVersion version = GetVersion(ldb.FirebirdConfiguration.GetAdminConnectionString(dbname));

            ldb.FirebirdConfiguration.FBMajorVersion = version.MajorVersion.ToString();
            ldb.FirebirdConfiguration.FBMinorVersion = version.MinorVersion.ToString();
            // The version is saved before the attachment check, so it is stored even when the
            // check later reports a busy database.
            LocalDatabase.Set(ldb);

            using (FbConnection connection = new FbConnection(connectionString))
            {
                string query = @"select DISTINCT MON$USER, MON$REMOTE_PID, MON$REMOTE_ADDRESS FROM MON$ATTACHMENTS";

                //se  versione 4 aggiungo clausola per le connessioni di sistema
                if (version.MajorVersion == 4)
                {
                    // Only a major version of exactly 4 gets this filter.
                    query += " WHERE (MON$SYSTEM_FLAG = 0)";
                }

                FbDataReader reader = GetFbDataReader(connection, query);
                if (!reader.IsClosed)
                {
                    while (reader.Read())
                    {
                        string user = Convert.ToString(reader["MON$USER"]);
                        // The attached user name is trimmed but the configured one is not, so
                        // "SYSDBA " read from the server matches a configured "SYSDBA".
                        if (user.Trim() != ldb.FirebirdConfiguration.GetUser(applicationItem.Prefix, false).Username)
                        {
                            // This early return skips the close and pool clearing further down, so
                            // it repeats them here.
                            connection.Close();
                            FbConnection.ClearAllPools();
                            return new FreeConnectionResult
                            {
                                free = false,
                                user = user
                            };
                        }
                    }
                }

                connection.Close();
                FbConnection.ClearAllPools();
            }

            return new FreeConnectionResult { free = true };
        }

        public class FreeConnectionResult
        {
            public bool free { get; set; }
            public string user { get; set; }
        }

        /// <summary>
        /// Maps every row of AZIENDE to "&lt;ApplicationPrefix&gt;_&lt;alias&gt;" built from the
        /// NOME column. Rows keep their read order, and duplicate names give duplicate aliases.
        /// </summary>
        public static List<DatabaseInfo> GetHotelDatabases(HotelBackupConfiguration hotelBackupConfiguration, string connectionString)
        {
            List<DatabaseInfo> list = new List<DatabaseInfo>();

            using (FbConnection connection = new FbConnection(connectionString))
            {
                string query = @"select * from AZIENDE";

                FbDataReader reader = GetFbDataReader(connection, query);
                while (reader.Read())
                {
                    string name = Convert.ToString(reader["NOME"]);
                    string alias = NameToAlias(name);
                    list.Add(new DatabaseInfo()
                    {
                        Alias = hotelBackupConfiguration.ApplicationPrefix + "_" + alias
                    });
                }

                connection.Close();
                FbConnection.ClearAllPools();
            }

            return list;
        }

        /// <summary>
        /// Uppercases the name, then maps each character on its own. ASCII letters, digits and the
        /// listed punctuation are kept, and accented letters become their base letter. Quote-like
        /// marks become an apostrophe, and anything else, spaces included, becomes "~". Example:
        /// "Café Roma" uppercases to "CAFÉ ROMA"; É maps to E and the space to ~, giving
        /// "CAFE~ROMA".
        /// </summary>
        private static string NameToAlias(string name)
        {
            StringBuilder result = new StringBuilder();
            var supported_char_special = new List<string>() { "!", "$", "%", "&", "@", "(", ")", "+", ",", "-", ".", ";", "[", "]", "^", "_", "{", "}", "~" };
            var supported_char_a = new List<string>() { "à", "á", "â", "ã", "ä", "å", "À", "Á", "Ã", "Â", "Ä", "Å", "@" };
            var supported_char_e = new List<string>() { "è", "é", "ê", "ë", "È", "É", "Ê", "Ë", "æ", "Æ", "€" };
            var supported_char_i = new List<string>() { "ì", "í", "î", "ï", "Ì", "Í", "Î", "Ï" };
            var supported_char_o = new List<string>() { "ò", "ó", "ô", "õ", "ö", "Ò", "Ó", "Ô", "Õ", "Ö", "œ", "Œ" };
            var supported_char_u = new List<string>() { "ù", "ú", "û", "ü", "Ù", "Ú", "Û", "Ü" };
            var supported_char_c = new List<string>() { "ç", "Ç", "©" };
            var supported_char_n = new List<string>() { "ñ", "Ñ" };
            var supported_char_s = new List<string>() { "š", "Š" };
            var supported_char_y = new List<string>() { "ý", "ÿ", "Ý", "Ÿ" };
            var supported_char_z = new List<string>() { "ž", "Ž" };
            var supported_char_p = new List<string>() { "\"", "‘", "’", "‚", "“", "”", "„", "´", "`" };

            name = name.ToUpper();

            foreach (char c in name)
            {
                // The test runs on a single character, so it matches exactly one ASCII letter or
                // digit. Non-ASCII letters fall through to the lists below.
                if (Regex.IsMatch(c.ToString(), @"^[a-zA-Z0-9]+$"))
                {
                    result.Append(c);
                }
                else if (supported_char_special.Contains(c.ToString()))
                {
                    result.Append(c);
                }
                else if (supported_char_a.Contains(c.ToString()))
                {
                    result.Append("A");
                }
                else if (supported_char_e.Contains(c.ToString()))
                {
                    result.Append("E");
                }
                else if (supported_char_i.Contains(c.ToString()))
                {
                    result.Append("I");
                }
                else if (supported_char_o.Contains(c.ToString()))
                {
                    result.Append("O");
                }
                else if (supported_char_u.Contains(c.ToString()))
                {
                    result.Append("U");
                }
                else if (supported_char_c.Contains(c.ToString()))
                {
                    result.Append("C");
                }
                else if (supported_char_n.Contains(c.ToString()))
                {
                    result.Append("N");
                }
                else if (supported_char_s.Contains(c.ToString()))
                {
                    result.Append("S");
                }
                else if (supported_char_y.Contains(c.ToString()))
                {
                    result.Append("Y");
                }
                else if (supported_char_z.Contains(c.ToString()))
                {
                    result.Append("Z");
                }
                else if (supported_char_p.Contains(c.ToString()))
                {
                    result.Append("'");
                }
                else
                {
                    // Every input character yields exactly one output character, so the alias has
                    // the same length as the name.
                    result.Append("~");
                }
            }

            return result.ToString();
        }
    }
}
