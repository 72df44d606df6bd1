/*
 * Checks how DataBaseConnection resolves a configuration entry by name: the decrypted connection
 * string, the provider and the connection type. It also covers the OLE type for a provider other
 * than SqlClient, an empty string for an entry whose cipher cannot be read and an unknown name.
 * The last checks are that the selected name comes from the settings and that the command class
 * follows the provider.
 */
using System.Data.SqlClient;
using VALBEZA.Data.Common;
using Xunit;

public class ConnectionTests
{
    [Fact]
    public void ResolvesNamedEntryWithDecryptedCredentials()
    {
        var connection = new DataBaseConnection("Sales");
        Assert.Equal("Sales", connection.Name);
        Assert.Equal("System.Data.SqlClient", connection.Provider);
        Assert.Equal("Data Source=127.0.0.1,14330;Initial Catalog=Sales;User ID=valbeza_app;Password=Sales#2026pw", connection.OrginalConnectionString);
        Assert.Equal(ConnectionType.MSSql, connection.Type);
    }

    [Fact]
    public void OtherProviderIsOleAndUnknownPiecesAreDropped()
    {
        var connection = new DataBaseConnection("Archive");
        Assert.Equal(ConnectionType.OLE, connection.Type);
        Assert.Equal("Data Source=archive.accdb;Initial Catalog=Archive;User ID=valbeza_app;Password=Sales#2026pw", connection.OrginalConnectionString);
    }

    [Fact]
    public void InvalidCipherGivesEmptyStringAndUnknownNameGivesNoEntry()
    {
        Assert.Equal("", new DataBaseConnection("Broken").OrginalConnectionString);
        var unknown = new DataBaseConnection("Missing");
        // An unknown name does not throw; the test expects a null Name and Provider instead.
        Assert.Null(unknown.Name);
        Assert.Null(unknown.Provider);
    }

    [Fact]
    public void SelectedConnectionComesFromAppSettings()
    {
        Assert.Equal("Sales", DataBaseFactory.DataBaseConnectionUsed);
    }

    [Fact]
    public void CreateCommandMatchesTheProvider()
    {
        Assert.IsType<SqlCommand>(new DataBaseConnection("Sales").CreateCommand());
    }
}
