using System;
using System.Data;
using System.Data.Common;
using VALBEZA.Data.Common;
using Xunit;

// These run against the SQL Server stand-in (stubs/SqlServer), which accepts only the decrypted login.
public class DatabaseJobTests
{
    readonly DataBaseConnection connection = new DataBaseConnection("Sales");

    DbCommand Command(string sql, params object[] namesAndValues)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // The arguments alternate name, value; an odd count makes index i + 1 read past the array
        // and throw.
        for (int i = 0; i < namesAndValues.Length; i += 2)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = (string)namesAndValues[i];
            parameter.Value = namesAndValues[i + 1];
            command.Parameters.Add(parameter);
        }
        return command;
    }

    void CreateItems(string table)
    {
        connection.RunCommandNonQuery(Command("CREATE TABLE " + table + " (id INTEGER, name TEXT, price REAL)"));
        connection.RunCommandNonQuery(Command("INSERT INTO " + table + " VALUES (@id, @name, @price)", "@id", 1, "@name", "pen", "@price", 2.5));
        connection.RunCommandNonQuery(Command("INSERT INTO " + table + " VALUES (@id, @name, @price)", "@id", 2, "@name", "ink", "@price", DBNull.Value));
    }

    [Fact]
    public void NonQueryTellsWhetherRowsWereAffected()
    {
        connection.RunCommandNonQuery(Command("CREATE TABLE NonQuery (id INTEGER, name TEXT)"));
        Assert.True(connection.RunCommandNonQuery(Command("INSERT INTO NonQuery VALUES (@id, @name)", "@id", 1, "@name", "pen")));
        // An UPDATE that matches no row affects zero rows, so the helper returns false.
        Assert.False(connection.RunCommandNonQuery(Command("UPDATE NonQuery SET name = @name WHERE id = @id", "@name", "ink", "@id", 99)));
    }

    [Fact]
    public void ScalarsGiveCountTextAndRawValues()
    {
        CreateItems("Scalars");
        Assert.Equal("2", connection.RunExecuteScalar(Command("SELECT COUNT(*) FROM Scalars")));
        // A query that returns no row still gives "0" from RunExecuteScalar. RunCommandScaler
        // returns the raw value, so a NULL price comes back as DBNull.
        Assert.Equal("0", connection.RunExecuteScalar(Command("SELECT id FROM Scalars WHERE id = @id", "@id", 99)));
        Assert.Equal("pen", connection.RunCommandScaler(Command("SELECT name FROM Scalars WHERE id = @id", "@id", 1)));
        Assert.Equal(DBNull.Value, connection.RunCommandScaler(Command("SELECT price FROM Scalars WHERE id = @id", "@id", 2)));
    }

    [Fact]
    public void FailedCommandsCloseTheirConnection()
    {
        foreach (var run in new Action<DbCommand>[] { c => connection.RunCommandNonQuery(c), c => connection.RunExecuteScalar(c), c => connection.RunCommandScaler(c) })
        {
            var command = Command("SELECT name FROM Missing");
            Assert.Throws<System.Data.SqlClient.SqlException>(() => run(command));
            Assert.Equal(ConnectionState.Closed, command.Connection.State);
        }
    }

    [Fact]
    public void TablesAndDataSetsAreReadByName()
    {
        CreateItems("Tables");
        var table = connection.ReturnTable(Command("SELECT id, name, price FROM Tables ORDER BY id"), "Items");
        Assert.Equal("Items", table.TableName);
        Assert.Equal(new[] { "id", "name", "price" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
        Assert.Equal(new object[] { 1L, "pen", 2.5 }, table.Rows[0].ItemArray);
        Assert.Equal(new object[] { 2L, "ink", DBNull.Value }, table.Rows[1].ItemArray);

        var dataSet = connection.ReturnDataSet(new[] { Command("SELECT name FROM Tables"), Command("SELECT COUNT(*) AS n FROM Tables") }, new[] { "Names", "Count" }, "Shop");
        Assert.Equal("Shop", dataSet.DataSetName);
        Assert.Equal(2, dataSet.Tables["Names"].Rows.Count);
        Assert.Equal(2L, dataSet.Tables["Count"].Rows[0]["n"]);
        // With fewer commands than table names, the helper is expected to throw
        // NullReferenceException.
        Assert.Throws<NullReferenceException>(() => connection.ReturnDataSet(new[] { Command("SELECT 1") }, new[] { "A", "B" }, "Shop"));
    }

    [Fact]
    public void TransactionKeepsAllOrNone()
    {
        connection.RunCommandNonQuery(Command("CREATE TABLE Orders (id INTEGER)"));
        Assert.True(connection.RunTransaction(new[] { Command("INSERT INTO Orders VALUES (@id)", "@id", 1), Command("INSERT INTO Orders VALUES (@id)", "@id", 2) }));
        Assert.Equal("2", connection.RunExecuteScalar(Command("SELECT COUNT(*) FROM Orders")));

        // The second insert names a missing table, so the batch fails and the helper throws a
        // plain Exception with its own message. The count then stays at 2, which shows the first
        // insert was rolled back.
        var failure = Assert.Throws<Exception>(() => connection.RunTransaction(new[] { Command("INSERT INTO Orders VALUES (@id)", "@id", 3), Command("INSERT INTO Missing VALUES (1)") }));
        Assert.Equal("SQL SERVER Tranasction failed", failure.Message);
        Assert.Equal("2", connection.RunExecuteScalar(Command("SELECT COUNT(*) FROM Orders")));
    }
}
