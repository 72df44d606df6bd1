using System;
using System.Configuration;
namespace VALBEZA.Data.Common
{
    /// <summary>
    /// Looks up a connection string entry from the application's configuration by name.
    /// </summary>
    class ConnectionManager
    {
        ConnectionStringSettingsCollection sqlcnlist;
        [System.Runtime.CompilerServices.IndexerName("ConnectionString")]
        public DataBaseConnection this[string ConnectionName]
        {
            get
            {
                DataBaseConnection returnvalue = new DataBaseConnection();
                try
                {
                    // Any exception in this getter, including the empty-list one below, is
                    // swallowed, so callers always get an object back. When no entry matches, it
                    // carries the last entry's values, not blanks.
                    sqlcnlist = System.Configuration.ConfigurationManager.ConnectionStrings;
                    if (sqlcnlist.Count > 0)
                    {
                        foreach (ConnectionStringSettings item in sqlcnlist)
                        {
                            // Fields are overwritten on every pass, so after the loop they hold
                            // the last entry read.
                            returnvalue.Name = item.Name;
                            returnvalue.Provider = item.ProviderName;
                            returnvalue.OrginalConnectionString = item.ConnectionString;
                            if (returnvalue.Name == ConnectionName)
                            {
                                return returnvalue;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("No connection string found please review your config");
                    }
                }
                catch (Exception ex)
                {
                }
                return returnvalue;
            }
        }
    }
}
