/*
 * Holds one configured connection and runs commands against it through either SqlClient or OleDb,
 * choosing the branch from the provider name. The named constructor fetches the entry through
 * ConnectionManager and rebuilds its stored connection string, decrypting the user ID and password
 * parts through SecurityUtility with the class's fixed key constants. Each execute method casts
 * the caller's DbCommand to the provider's concrete command type, attaches a newly built
 * connection and closes it when done, so no connection stays open between calls. CreateCommand
 * hands out a command already of the right provider type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.Common;

namespace VALBEZA.Data.Common
{
    /// <summary>
    /// The Type property produces only these two values, and it maps every provider whose name does
    /// not contain SqlClient to OLE.
    /// </summary>
    public enum ConnectionType
    {
        MSSql = 0,
        OLE = 1
    }
    public class DataBaseConnection
    {
        /// <summary>
        /// These values must match the ones used to encrypt the stored user name and password, or
        /// decryption fails.
        /// </summary>
        // can be any string
        private const string passPhrase = "PASSPHRASE_PLACEHOLDER";
        // can be any string
        private const string saltValue = "SALT_PLACEHOLDER";
        // can be "MD5"
        private const string hashAlgorithm = "SHA1";
        // can be any number
        private const int passwordIterations = 5;
        // must be 16 bytes
        private const string initVector = "IV_PLACEHOLDER16";
        /// <summary>
        /// Key length in bits; SecurityUtility takes keySize / 8 bytes, so 256 gives a 32-byte key.
        /// </summary>
        private const int keySize = 256;
        public string Name;
        string UserName;
        string Password;
        public string Provider;
        /// <summary>
        /// After the named constructor runs, this holds the rebuilt, decrypted connection string
        /// rather than the raw configuration text, and ConnectionString hands it to the provider
        /// classes.
        /// </summary>
        public string OrginalConnectionString;
        /// <summary>
        /// Throws if the configuration has no connection strings. For a name with no match the
        /// looked-up entry is blank, so Provider stays null and the connection string becomes
        /// empty, because the decryption step turns its failure on null input into an empty result.
        /// </summary>
        public DataBaseConnection(string ConnectionName)
        {
            ConnectionManager cmg = new ConnectionManager();
            DataBaseConnection dbcnfound = cmg[ConnectionName];
            this.Name = dbcnfound.Name;
            this.Provider = dbcnfound.Provider;
            this.OrginalConnectionString = this.DecryptedConnectionString(dbcnfound.OrginalConnectionString);
            dbcnfound = null;
        }
        /// <summary>
        /// Leaves every field null; ConnectionManager uses it to build the entry it returns.
        /// </summary>
        public DataBaseConnection()
        {
        }

        /// <summary>
        /// The stored text is split on tab characters, and each part is a key name followed by its
        /// value with no equals sign; for example the parts 'Data Source srv' and 'Initial Catalog
        /// db' become 'Data Source=srv;Initial Catalog=db'. Only Data Source, Initial Catalog,
        /// Persist Security Info, User ID and Password are kept, and parts starting with anything
        /// else are dropped. Any exception inside, including a failed decryption, makes the method
        /// return an empty string.
        /// </summary>
        private string DecryptedConnectionString(string EncryptedConnectionString)
        {
            string returnString = "";
            try
            {
                System.Text.StringBuilder newconnstr = new System.Text.StringBuilder();
                string[] connsubstrs;
                string temp;
                String connKey;
                connsubstrs = EncryptedConnectionString.Split('\t');
                foreach (string connsubstr in connsubstrs)
                {
                    string connsubstritem = connsubstr;
                    temp = "";
                    if (connsubstritem.StartsWith("Data Source"))
                    {
                        temp = "Data Source=";
                        // Replace removes every occurrence of the key name in the part, not only
                        // the leading one, so a value that contains that text loses it too.
                        connsubstritem = connsubstritem.Replace("Data Source", "");
                        connsubstritem = connsubstritem.Trim();
                        newconnstr.Append(temp);
                        connKey = connsubstritem;
                        newconnstr.Append(connKey);
                        newconnstr.Append(";");
                        connsubstritem = "";
                    }
                    if (connsubstritem.StartsWith("Initial Catalog"))
                    {
                        temp = "Initial Catalog=";
                        connsubstritem = connsubstritem.Replace("Initial Catalog", "");
                        connsubstritem = connsubstritem.Trim();
                        newconnstr.Append(temp);
                        connKey = connsubstritem;
                        newconnstr.Append(connKey);
                        newconnstr.Append(";");
                        connsubstritem = "";
                    }

                    if (connsubstritem.StartsWith("Persist Security Info"))
                    {
                        temp = "Persist Security Info=";
                        connsubstritem = connsubstritem.Replace("Persist Security Info", "");
                        connsubstritem = connsubstritem.Trim();
                        temp += connsubstritem;
                        // Cleared, as in the other branches, so that none of the later prefix
                        // checks can match the remaining text.
                        connsubstritem = "";
                        newconnstr.Append(temp);
                        newconnstr.Append(";");
                    }

                    // The User ID and Password values must be Base64 ciphertext made with the same
                    // constants; DecryptDB turns them back into plain text before they are
                    // appended.
                    if (connsubstritem.StartsWith("User ID"))
                    {
                        temp = "User ID=";
                        connsubstritem = connsubstritem.Replace("User ID", "");
                        connsubstritem = connsubstritem.Trim();
                        newconnstr.Append(temp);
                        connKey = DecryptDB(connsubstritem);
                        newconnstr.Append(connKey);
                        newconnstr.Append(";");
                        connsubstritem = "";
                    }
                    if (connsubstritem.StartsWith("Password"))
                    {
                        temp = "Password=";
                        connsubstritem = connsubstritem.Replace("Password", "");
                        connsubstritem = connsubstritem.Trim();
                        newconnstr.Append(temp);
                        connKey = DecryptDB(connsubstritem);
                        newconnstr.Append(connKey);
                        newconnstr.Append(";");
                    }
                }
                // If no part matched, the builder is empty, the Remove below throws, and the catch
                // makes the result an empty string.
                returnString = newconnstr.ToString();
                // Removing Last Semicolon as it throws an error
                returnString = returnString.Remove((returnString.Length) - 1, 1);
            }
            catch (Exception ex)
            {
            }
            return returnString;
        }

        /// <summary>
        /// Any provider name not containing System.Data.SqlClient counts as OLE, and a null
        /// Provider throws a NullReferenceException here.
        /// </summary>
        public ConnectionType Type
        {
            get
            {
                if ((Provider.Contains("System.Data.SqlClient") == false))
                    return ConnectionType.OLE;
                return ConnectionType.MSSql;
            }
        }
        /// <summary>
        /// Decrypts one Base64 value with the key constants above.
        /// </summary>
        static string DecryptDB(string Ciphertxt)
        {
            return SecurityUtility.Decrypt(Ciphertxt, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize);
        }
        /// <summary>
        /// Each access builds a new, unopened connection from ConnectionString, so a caller must
        /// keep the returned object to open and close the same one; it is null for a SqlClient
        /// provider.
        /// </summary>
        internal OleDbConnection OleDbConnection
        {
            get
            {
                if (Type == ConnectionType.OLE)
                {
                    System.Data.OleDb.OleDbConnection oledbcn = new System.Data.OleDb.OleDbConnection(ConnectionString);
                    return oledbcn;
                }
                return null;
            }
        }
        /// <summary>
        /// Built fresh on each access like OleDbConnection, and null for every provider other than
        /// SqlClient.
        /// </summary>
        internal SqlConnection SqlServerConnection
        {
            get
            {
                if (Type == ConnectionType.MSSql)
                {
                    System.Data.SqlClient.SqlConnection SqlConnection = new System.Data.SqlClient.SqlConnection(ConnectionString);
                    return SqlConnection;
                }
                return null;
            }

        }
        internal string ConnectionString
        {
            get
            {
                return this.OrginalConnectionString;
            }
        }
        /// <summary>
        /// The command must be of the provider's concrete type or the cast throws. Returns true
        /// only when at least one row was affected. If execution throws, the connection is still
        /// closed.
        /// </summary>
        public bool RunCommandNonQuery(DbCommand DBcmd)
        {
            if (Type == ConnectionType.MSSql)
            {
                SqlCommand SqlCmd = (SqlCommand)DBcmd;
                // The connection is read from the property once and then reused through
                // SqlCmd.Connection, because each read of SqlServerConnection would create a
                // different connection.
                SqlCmd.Connection = SqlServerConnection;
                SqlCmd.Connection.Open();
                int rowaffected = 0;
                try
                {
                    rowaffected = SqlCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    SqlCmd.Connection.Close();
                }
                // Any non-zero count means success; ExecuteNonQuery returns -1 for statements that
                // report no row count, and that also gives true.
                if (rowaffected != 0)
                    return true;

                return false;
            }
            else if (Type == ConnectionType.OLE)
            {
                System.Data.OleDb.OleDbCommand oledbcmd = (OleDbCommand)DBcmd;
                oledbcmd.Connection = OleDbConnection;
                oledbcmd.Connection.Open();
                int rowaffected = 0;
                try
                {
                    rowaffected = oledbcmd.ExecuteNonQuery();
                }
                finally
                {
                    oledbcmd.Connection.Close();
                }
                if (rowaffected != 0)
                    return true;

                return false;
            }
            return false;



        }


        /// <summary>
        /// Returns the scalar result converted to int and then to text, so a count of 7 gives "7".
        /// A query with no rows yields null, which Convert.ToInt32 turns into "0"; a DBNull value
        /// or non-numeric text throws, and a fractional number is rounded to the nearest integer,
        /// with halves going to the even one.
        /// </summary>
        public string RunExecuteScalar(DbCommand DBcmd)
        {
            if (Type == ConnectionType.MSSql)
            {
                SqlCommand SqlCmd = (SqlCommand)DBcmd;
                SqlCmd.Connection = SqlServerConnection;
                int retScalar = 0;
                try
                {
                    SqlCmd.Connection.Open();
                    retScalar = System.Convert.ToInt32(SqlCmd.ExecuteScalar());

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    SqlCmd.Connection.Close();
                }
                return retScalar.ToString();
            }
            else if (Type == ConnectionType.OLE)
            {
                System.Data.OleDb.OleDbCommand oledbcmd = (OleDbCommand)DBcmd;
                oledbcmd.Connection = OleDbConnection;
                oledbcmd.Connection.Open();
                int retScalar = 0;
                try
                {
                    retScalar = System.Convert.ToInt32(oledbcmd.ExecuteScalar());
                }
                finally
                {
                    oledbcmd.Connection.Close();
                }

                return retScalar.ToString();
            }
            return false.ToString();

        }
        /// <summary>
        /// Does not open the connection itself: DataAdapter.Fill opens a closed connection and
        /// closes it again afterwards. The command must be of the provider's concrete type, and the
        /// returned DataTable carries TableName even when the query yields no rows.
        /// </summary>
        public DataTable ReturnTable(DbCommand SelectTablecmd, string TableName)
        {
            System.Data.DataTable table = new System.Data.DataTable(TableName);

            if (Type == ConnectionType.MSSql)
            {
                System.Data.SqlClient.SqlDataAdapter sqlDataAdapter = new System.Data.SqlClient.SqlDataAdapter();
                SelectTablecmd.Connection = this.SqlServerConnection;
                sqlDataAdapter.SelectCommand = (SqlCommand)SelectTablecmd;
                sqlDataAdapter.Fill(table);
            }
            if (Type == ConnectionType.OLE)
            {
                System.Data.OleDb.OleDbDataAdapter oleDbDataAdapter = new System.Data.OleDb.OleDbDataAdapter();
                SelectTablecmd.Connection = this.OleDbConnection;
                oleDbDataAdapter.SelectCommand = (OleDbCommand)SelectTablecmd;
                oleDbDataAdapter.Fill(table);
            }
            return table;
        }
        /// <summary>
        /// Pairs commands and names by index, so DBCmds[i] fills the table named TableLists[i]; two
        /// commands with the names Orders and Lines give a data set holding those two tables in
        /// that order. A length mismatch throws before any query runs, and a repeated table name
        /// makes Tables.Add throw a DuplicateNameException. Each table is filled through
        /// ReturnTable on its own connection.
        /// </summary>
        public DataSet ReturnDataSet(DbCommand[] DBCmds, string[] TableLists, string DataSetName)
        {
            DataSet ds = new DataSet(DataSetName);
            if ((DBCmds.Length != TableLists.Length))
                throw new NullReferenceException("Tables and commands not equals");
            for (int i = 0; i <= TableLists.Length - 1; i++)
            {
                ds.Tables.Add(ReturnTable(DBCmds[i], TableLists[i]));
            }

            return ds;
        }
        /// <summary>
        /// Builds a new connection of the current provider's type on every access.
        /// </summary>
        internal DbConnection OperationalDataBaseConnection
        {
            get
            {
                if (Type == ConnectionType.MSSql)
                    return SqlServerConnection;
                if (Type == ConnectionType.OLE)
                    return OleDbConnection;
                return null;
            }
        }
        /// <summary>
        /// Returns the raw ExecuteScalar value, so the caller sees null when the query returns no
        /// rows and DBNull.Value when the first column holds NULL.
        /// </summary>
        public object RunCommandScaler(DbCommand DBcmd)
        {
            if (Type == ConnectionType.MSSql)
            {
                SqlCommand SqlCmd = (SqlCommand)DBcmd;
                SqlCmd.Connection = SqlServerConnection;

                SqlCmd.Connection.Open();

                Object retValue;
                try
                {
                    retValue = SqlCmd.ExecuteScalar();

                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    SqlCmd.Connection.Close();
                }

                return retValue;
            }
            else if (Type == ConnectionType.OLE)
            {
                System.Data.OleDb.OleDbCommand oledbcmd = (OleDbCommand)DBcmd;
                oledbcmd.Connection = OleDbConnection;
                oledbcmd.Connection.Open();
                Object retValue;
                try
                {
                    retValue = oledbcmd.ExecuteScalar();
                }
                finally
                {
                    oledbcmd.Connection.Close();
                }

                return retValue;
            }

            return false;
        }


        /// <summary>
        /// Runs the commands in order on one opened connection under a single transaction and
        /// commits only when all of them succeed; an empty array commits nothing and returns true.
        /// No Rollback is called on failure; the uncommitted work is discarded when the finally
        /// block closes the connection. Any exception is replaced by a plain Exception with a fixed
        /// message, so the caller does not receive the original.
        /// </summary>
        public bool RunTransaction(DbCommand[] dbcmds)
        {
            if (Type == ConnectionType.MSSql)
            {
                // Kept in a local so that every command and the transaction share this one
                // connection.
                SqlConnection SqlTransConnection = SqlServerConnection;
                SqlTransConnection.Open();
                SqlTransaction SqlTrans = SqlTransConnection.BeginTransaction();
                try
                {
                    foreach (DbCommand itemcmd in dbcmds)
                    {
                        SqlCommand SqlCmd = (SqlCommand)itemcmd;
                        SqlCmd.Connection = SqlTransConnection;
                        SqlCmd.Transaction = SqlTrans;
                        SqlCmd.ExecuteNonQuery();
                    }
                    SqlTrans.Commit();
                    return true;

                }

                catch (DBConcurrencyException e)
                {
                    throw new Exception("SQL SERVER Transaction Concurrency Exception");
                }
                catch (Exception ex)
                {
                    throw new Exception("SQL SERVER Tranasction failed");
                }
                finally
                {
                    SqlTransConnection.Close();
                }
            }
            if (Type == ConnectionType.OLE)
            {
                OleDbConnection OleTransConnection = OleDbConnection;
                OleTransConnection.Open();
                OleDbTransaction OleTrans = OleTransConnection.BeginTransaction();
                try
                {
                    foreach (DbCommand itemcmd in dbcmds)
                    {
                        OleDbCommand oledbcmd = (OleDbCommand)itemcmd;
                        oledbcmd.Connection = OleTransConnection;
                        oledbcmd.Transaction = OleTrans;
                        oledbcmd.ExecuteNonQuery();

                    }
                    OleTrans.Commit();
                    return true;

                }

                catch (DBConcurrencyException e)
                {
                    throw new Exception("OLE Transaction Concurrency Exception");
                }
                catch (Exception ex)
                {
                    throw new Exception("OLE Tranasction failed");
                }
                finally
                {
                    OleTransConnection.Close();
                }

            }
            return false;
        }
        /// <summary>
        /// The command comes from a new, unopened connection of the provider's type; the execute
        /// methods assign their own connection anyway, so it can be passed to any of them.
        /// </summary>
        public DbCommand CreateCommand()
        {
            return OperationalDataBaseConnection.CreateCommand();
        }
    }
}
