/*
 * Finds a named entry among the application's configured connection strings and copies its name,
 * provider name and connection string into a new DataBaseConnection. Each indexer access reads
 * ConfigurationManager.ConnectionStrings into the field again, so the field only holds the list
 * from the latest lookup.
 */
using System;
using System.Configuration;
namespace VALBEZA.Data.Common
{
    class ConnectionManager
    {
        ConnectionStringSettingsCollection sqlcnlist;
        /// <summary>
        /// IndexerName sets the name the indexer carries in metadata for other .NET languages; C#
        /// callers still write manager[name].
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("ConnectionString")]
        public DataBaseConnection this[string ConnectionName]
        {
            get
            {
                DataBaseConnection returnvalue = new DataBaseConnection();
                try
                {
                    // Any exception in this getter, including the empty-list one below, reaches
                    // the caller. When no entry matches, the object comes back blank.
                    sqlcnlist = System.Configuration.ConfigurationManager.ConnectionStrings;
                    if (sqlcnlist.Count > 0)
                    {
                        // Names are compared with ==, so the match is exact and case-sensitive,
                        // and the first matching entry is the one returned.
                        foreach (ConnectionStringSettings item in sqlcnlist)
                        {
                            // Fields are filled only from the matching entry.
                            if (item.Name == ConnectionName)
                            {
                                returnvalue.Name = item.Name;
                                returnvalue.Provider = item.ProviderName;
                                returnvalue.OrginalConnectionString = item.ConnectionString;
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
                    throw;
                }
                return returnvalue;
            }
        }
    }
}
